namespace Comet.Patcher.Core
{
    /// <summary>
    /// What a run of the patch engine leaves for the launcher.
    /// </summary>
    public sealed class PatchResult
    {
        /// <summary>
        /// The manifest's run line: the program, relative to the game folder, and its arguments.
        /// </summary>
        public string Run;
        /// <summary>
        /// The patcher's own file was replaced, so the new one has to be started.
        /// </summary>
        public bool SelfReplaced;
    }
}
