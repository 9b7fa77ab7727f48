/*
 * Declares an empty public class with no fields or methods.
 */
namespace calmeVik.Helpers
{
    public class GeneralHelper
    {
    }
}
