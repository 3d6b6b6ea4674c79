// Stand-in for Unity's Netcode for GameObjects API (not the engine): a point in network time,
// seconds since the host started.
namespace Unity.Netcode
{
    public struct NetworkTime
    {
        private readonly double _time;

        public NetworkTime(double timeSec)
        {
            _time = timeSec;
        }

        public double Time => _time;
        public float TimeAsFloat => (float)_time;
    }
}
