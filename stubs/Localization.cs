/*
 * Stand-in for the product's hidden string table. The real table is not to be had and is not
 * decoded here: every id gives an empty string.
 */
namespace Localization
{
    public static class ErrorMessages
    {
        public static string GetString(int id)
        {
            return string.Empty;
        }

        public static string RiXx595NiF(int id)
        {
            return string.Empty;
        }
    }
}
