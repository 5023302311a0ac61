namespace generateHcCC
{
    /// <summary>出力レベル: which claim files write keeps, by -v.</summary>
    public class CDAErrorLevelManager
    {
        public enum OutputLevel
        {
            L_ERR_AND_WARN_AND_NOTICE,   // -v 1: every file, with errors too
            L_ERR_AND_WARN,              // -v 2: only files without errors
            L_ERR,                       // -v 3: no file, the logs only
            ERROR_AND = L_ERR_AND_WARN_AND_NOTICE
        }

        private OutputLevel _level = OutputLevel.L_ERR_AND_WARN_AND_NOTICE;

        public void Set(OutputLevel level)
        {
            _level = level;
        }

        public OutputLevel Get()
        {
            return _level;
        }
    }
}
