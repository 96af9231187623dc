namespace PeldeBex.Stoker
{
    /// <summary>
    /// The outcome of one feeding attempt.
    /// </summary>
    internal sealed class AutoTickResult
    {
        public string Input;     // the name we put in, if any
        public string Fuel;      // the fuel, if we put any in
        public string Why;

        public override string ToString()
        {
            // With Why set, Input and Fuel are not shown.
            return Why != null
                ? "off:" + Why
                : "ore=" + (Input ?? "-") + " fuel=" + (Fuel ?? "-");
        }
    }
}
