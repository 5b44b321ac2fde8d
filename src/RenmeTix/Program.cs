/*
 * Provides an empty Main, so running this program does nothing and exits.
 */
namespace RenmeTix
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
