/*
 * Builds names of the form cp-xxx-nnn from two RandomStringGenerator calls of length 3, one given
 * lowercase letters and one given digits.
 */
namespace SOLVOTOR.CalvaVex.Environment.Management.Helpers
{
    public static class EnvironmentNameGenerator
    {        
        public static string GenerateRandomEnvironmentName()
        {
            string environmentName = RandomStringGenerator.GetRandomString(3, "abcdefghijklmnopqrstuvwxyz");
            string environmentNumber = RandomStringGenerator.GetRandomString(3, "0123456789");

            return $"cp-{environmentName}-{environmentNumber}";
        }
    }
}
