/*
 * Contract for tasks that return an error code from Join and can be halted by Stop.
 */
namespace BrivaNix
{
    public interface IMFTask
    {
        BrivaNixErrorCode Join();
        void Stop();
    }
}
