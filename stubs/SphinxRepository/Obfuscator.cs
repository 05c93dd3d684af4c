// Stand-in for the product's hidden share credentials, which stay hidden: both give null, and a
// share is then opened with the signed-in user's own rights.
namespace SphinxRepository
{
    public static class Obfuscator
    {
        public static string RepoC => null;
        public static string NasC => null;
    }
}
