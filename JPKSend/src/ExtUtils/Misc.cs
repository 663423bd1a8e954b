namespace ExtUtils
{
    public static class Misc
    {
        /// <summary>
        /// Set when a wait dialog could not be closed; the program then ends the process at once.
        /// </summary>
        public static bool RequiresFailFast = false;
    }
}
