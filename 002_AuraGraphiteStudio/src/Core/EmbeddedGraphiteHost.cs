using System;

namespace AuraGraphiteStudio.Core
{
    // SKELETON — filled in by the engine work.
    public sealed class EmbeddedGraphiteHost
    {
        public event Action<string> OnLog;
        public event Action<string> OnStatus;
        public event Action<int, string> OnProgress;
        public event Action<string, int, int, int> OnGpu;
        public event Action<bool, int, int, string> OnGovernor;
        public event Action<int, int, int> OnCounters;
        public event Action<string, int> OnWorkStart;
        public event Action<string, int, string, bool, string> OnWorkDone;

        public EmbeddedGraphiteHost(string baseDir, string dataRoot) { }
        public void Start() { throw new NotImplementedException(); }
        public void SendCommand(object command) { throw new NotImplementedException(); }
        public void SendSchedule(bool nightTurbo, int startHour, int endHour, int maxTempC) { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
    }
}
