// Stand-in for OpenNETCF.Diagnostics.Stopwatch (the OpenNETCF stopwatch for Windows CE, where the
// framework had none); it hands on to System.Diagnostics.Stopwatch.
namespace OpenNETCF.Diagnostics
{
    public class Stopwatch
    {
        private readonly System.Diagnostics.Stopwatch _watch = new System.Diagnostics.Stopwatch();

        public void Start()
        {
            _watch.Start();
        }

        public void Reset()
        {
            _watch.Reset();
        }

        public long ElapsedMilliseconds
        {
            get { return _watch.ElapsedMilliseconds; }
        }
    }
}
