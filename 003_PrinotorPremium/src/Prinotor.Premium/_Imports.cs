/*
 * Declares an empty class whose only method, Execute, does nothing.
 */
namespace Prinotor.Premium
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
