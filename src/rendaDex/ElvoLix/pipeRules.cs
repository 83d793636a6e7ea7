namespace ElvoLix
{
    /// <summary>
    /// The pipe direction codes of the hydraulic program's tables. Its axes are those of the
    /// keypad (8 up, 2 down, 6 and 4 right and left, 9 and 3 for the vertical), with X and Y
    /// swapped against the report's, as getDirectionString maps them.
    /// </summary>
    public static class pipeRules
    {
        public enum eDirection
        {
            NEGATIVELY_X = 2,
            NEGATIVELY_Z = 3,
            NEGATIVELY_Y = 4,
            POSITIVELY_Y = 6,
            POSITIVELY_X = 8,
            POSITIVELY_Z = 9,
        }
    }
}
