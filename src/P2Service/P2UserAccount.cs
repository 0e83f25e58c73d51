namespace PortablePersonality.Service
{
    /// <summary>An account associated with this service, as stored in the registry.</summary>
    public class P2UserAccount
    {
        public P2UserAccount(string accountName, string password)
        {
            AccountName = accountName;
            Password = password;
        }

        public string AccountName { get; private set; }
        public string Password { get; private set; }

        public override string ToString()
        {
            return AccountName;
        }
    }
}
