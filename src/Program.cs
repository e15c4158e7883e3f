/*
 * Starts the program by running the ini-driven registration check once.
 */
namespace Syromex.LocalRegister
{
    class Program
    {
        static void Main(string[] args)
        {
            LocalRegiser.DoRegisterModule();
        }
    }
}
