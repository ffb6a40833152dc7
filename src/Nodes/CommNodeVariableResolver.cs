/*
 * Finds a global variable definition from text entered in a node binding. It tries the exact path
 * first and then searches by display name, with or without the group prefix. It returns exactly
 * one definition or throws.
 */
using System;
using System.Linq;
using SDM.Flow.Abstractions;
using SDM.Variable.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Variable.Models;

namespace Plugin.FlowNodes.Comm.Nodes
{
    internal static class CommNodeVariableResolver
    {
        public static VariableDef ResolveRequired(
            IVariableService variableService,
            string? variableText,
            string address,
            string bindingPrefix = "通讯")
        {
            if (variableService == null)
                throw new InvalidOperationException("变量未写入：变量系统不可用。");

            var normalized = variableText?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized))
                throw new InvalidOperationException(bindingPrefix + "变量绑定不能为空: " + address);

            // An exact path match wins before any name search, even if other variables share the
            // same display name.
            var byPath = variableService.GetDef(normalized);
            if (byPath != null)
                return byPath;

            // Scans every variable and compares the text case-insensitively with the display name
            // alone or with group + "/" + display name. For a variable in group "Line1" named
            // "Speed", both "speed" and "line1/speed" match.
            var matches = variableService.GetAll()
                .Select(snapshot => variableService.GetDef(snapshot.Path))
                .Where(item => item != null)
                .Select(item => item!)
                .Where(item => string.Equals(item.DisplayName, normalized, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(CreateDisplayPath(item.Path, item.DisplayName), normalized, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count == 1)
                return matches[0];

            // Several matches are refused instead of picking one, and the message lists their
            // paths so the binding can use a path.
            if (matches.Count > 1)
            {
                var candidates = string.Join(", ", matches.Select(item => item.Path));
                throw new InvalidOperationException($"系统变量名重复，请改用变量路径: {normalized} (候选: {candidates})");
            }

            throw new InvalidOperationException("系统变量不存在: " + normalized);
        }

        /// <summary>
        /// Without a group the result is just the name. When the name is blank as well, it falls
        /// back to the leaf of the path.
        /// </summary>
        private static string CreateDisplayPath(string path, string name)
        {
            var leaf = name?.Trim() ?? string.Empty;
            var group = VariablePath.ExtractGroupPath(path);
            if (!string.IsNullOrWhiteSpace(group) && !string.IsNullOrWhiteSpace(leaf))
                return group + "/" + leaf;

            return !string.IsNullOrWhiteSpace(leaf) ? leaf : VariablePath.ExtractLeaf(path);
        }
    }
}
