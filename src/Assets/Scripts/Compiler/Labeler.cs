namespace jalledex.basicIC10Compiler.Compiler
{
    /// <summary>
    /// Optimizer builds its 'Var', 'Lab' and 'uLab_' prefix tests from this constant.
    /// </summary>
    public static class Labeler
    {
        /*
            Put after 'Var', 'Lab' and 'uLab_' by the optimizer to recognise the translator's names.
        */
        public const string invalidLabelStartWith = "";
    }
}
