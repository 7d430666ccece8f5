using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// Tasks a controller takes over when its airport lacks the given frequency.
    /// </summary>
    [Serializable]
    public class ProxyGroup
    {
        public Frequency frequency;
        public List<AITaskBase> proxyTasks = new List<AITaskBase>();
    }
}
