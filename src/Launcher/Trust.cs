#nullable enable

namespace SeasonSix.Launcher
{
    public static class Trust
    {
        /// <summary>
        /// An RSA public key in the XML RSAKeyValue form that RSA.FromXmlString reads, with a
        /// Base64 modulus and exponent. Only the public half is present, so it can verify
        /// signatures but not create them.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Modulus>ozTVj0a5CC0xpAZ9MG+7kowqYbin5Eo0M+zvjopmIVkh45hXQDBY9uKWsmsHg0mSodIkGoIvM5K4qUhurasp+qlmBYFvlr9EIEiD1q7gSdpvt/YReVUVA2XKXwOTSAbqTOW7lBc7wBeW8VYZZWmHM4o4r2z+13vnA3IsL7tFrZQpWtTee09Ad82017A0ndzAeFcrDa1asbD+ABMZkPc+o2w8O1gQ1AojqmT/FBIh+LqV4e8mvE6nIf0VMeKp6BtwAlQYOIzqf0ZRcWGGNSVU7+oRzITer/aqPC4aMGHmQDb7t6U2CcMHTjqDa0sq70bzL8lYHMqlbHWklqV7mFAeQKt4zKBh5BsZW4PfokKfaIwpUp5Cp1SF4qTGGTZrK6ViUFyY+LX1f3yhKEYWcSYmTCbmYPgFyK89KsBaE3btLGjMTUPczCnUepebMoF4PqJzEKYRJpLq9JQDfg0TZEuDRJxFqYlDeKkf/lhrynu5mFswx6yAJOLe2nbAIGe0u1+d</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
