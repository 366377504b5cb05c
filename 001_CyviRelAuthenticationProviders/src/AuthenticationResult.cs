namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// Outcome of one server-side sign-in. Attempt is the attempt passed in, paired with its result
    /// data.
    /// </summary>
    public class AuthenticationResult
    {
        public AuthenticationResult(string attempt, IStringDictionary data)
        {
            Attempt = attempt;
            Data = data;
        }

        public string Attempt { get; private set; }

        public IStringDictionary Data { get; private set; }
    }
}
