/*
 * Declares a class Main whose constructor does nothing.
 */
using System.Timers;

namespace Bridge
{
    class Main
    {
        public Main()
        {
        }
    }
}
