/*
 * Entry point: hands control to UH.Start, which ends the process itself.
 */
namespace UpdateHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            new UH().Start();
        }
    }
}
