using System;
using System.Collections.Generic;

namespace AICommunicationSystem
{
    /// <summary>
    /// The rows an ATC transmission shows in the info box.
    /// </summary>
    [Serializable]
    public class InfoBoxItemData
    {
        [Serializable]
        public class InfoBoxData
        {
            public string title;
            public string info;

            public InfoBoxData(string title, string info)
            {
                this.title = title;
                this.info = info;
            }
        }

        public List<InfoBoxData> infoBoxData = new List<InfoBoxData>();

        /// <summary>
        /// Additive rows are added to those shown; otherwise they replace them.
        /// </summary>
        public bool additive = true;

        public void NewInfoBoxItem(string title, string info)
        {
            infoBoxData.Add(new InfoBoxData(title, info));
        }
    }
}
