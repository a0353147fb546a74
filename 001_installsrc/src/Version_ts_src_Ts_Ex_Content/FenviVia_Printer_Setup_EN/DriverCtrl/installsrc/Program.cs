/*
 * Empty entry point, so running the executable directly does nothing.
 */
namespace installprinter
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
