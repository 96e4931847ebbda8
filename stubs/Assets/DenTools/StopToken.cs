// Stand-in for the terrain graph package's tool library (Den.Tools): the flag a running
// generation checks to abandon its work.
namespace Den.Tools
{
    public class StopToken
    {
        public bool stop;
    }
}
