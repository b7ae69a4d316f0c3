using System;

namespace Comet.Patcher.Core
{
    /// <summary>
    /// A patch failure whose message goes to the player as it is.
    /// </summary>
    public sealed class PatchException : Exception
    {
        public PatchException(string message) : base(message) { }
    }
}
