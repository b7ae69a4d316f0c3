using System.IO;

namespace Comet.Patcher.Core
{
    /// <summary>
    /// A patch site: small named files such as the manifest, and gzipped objects by their SHA-256.
    /// Failures are PatchException.
    /// </summary>
    public interface IPatchSource
    {
        byte[] GetSmall(string name, int maxBytes);
        Stream OpenObject(string hash);
    }
}
