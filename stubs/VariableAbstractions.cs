// Stand-in for the host's variable system interfaces and models.
using SDM.Variable.Models;

namespace SDM.Variable.Abstractions
{
    public interface IVariableService
    {
        VariableSnapshot? Get(string path);
        IEnumerable<VariableSnapshot> GetAll();
        VariableDef? GetDef(string path);
        void Set(string path, object? value, WriteOrigin origin);
    }
}

namespace SDM.Variable.Models
{
    public readonly record struct VariableSnapshot(string Path, object? Value);

    public sealed record VariableDef(string Path, string DisplayName, VarAccess Access);

    public enum VarAccess
    {
        ReadWrite,
        ReadOnly
    }

    public sealed record WriteOrigin(string Source);

    /// <summary>Paths are "group/.../leaf".</summary>
    public static class VariablePath
    {
        public static string ExtractGroupPath(string path)
        {
            var index = path.LastIndexOf('/');
            return index < 0 ? string.Empty : path[..index];
        }

        public static string ExtractLeaf(string path) => path[(path.LastIndexOf('/') + 1)..];
    }
}
