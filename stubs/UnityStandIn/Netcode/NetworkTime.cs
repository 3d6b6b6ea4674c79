// Stand-in for Unity's Netcode for GameObjects API (not the engine): a point in network time,
// seconds since the host started, with its tick at the configured tick rate.
namespace Unity.Netcode
{
    public struct NetworkTime
    {
        private readonly double _time;
        private readonly uint _tickRate;

        public NetworkTime(uint tickRate, double timeSec)
        {
            _tickRate = tickRate;
            _time = timeSec;
        }

        public double Time => _time;
        public float TimeAsFloat => (float)_time;
        public int Tick => (int)System.Math.Floor(_time * _tickRate);
        public uint TickRate => _tickRate;
    }
}
