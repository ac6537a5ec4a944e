namespace DataLayer.Utils
{
    // The services' password hashing, handed in by the business layer for repositories that
    // make a password themselves (new staff and subscribers).
    public interface IPasswordEncryption
    {
        string Hash(string plainText);
    }
}
