namespace torneTec.SessionManagerGUI.Validator
{
    /// <summary>
    /// One restriction of the program's functionality: what is restricted, what follows from it,
    /// and how to resolve it.
    /// </summary>
    public class RestrictionItem
    {
        public string Restriction { get; private set; }

        public string Consequence { get; private set; }

        public string Solution { get; private set; }

        internal void Initialize(string restriction, string consequence, string solution)
        {
            this.Restriction = restriction;
            this.Consequence = consequence;
            this.Solution = solution;
        }
    }
}
