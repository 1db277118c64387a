/*
 * Groups a height, a weight and a list of data entries.
 */
using System.Collections.Generic;

namespace TalbeLor
{
    class SendDataIn
    {
        public int height { get; set; }
        public int weight { get; set; }
        /// <summary>
        /// Starts empty, so entries can be added right away.
        /// </summary>
        public List<SendDataInData> data = new List<SendDataInData>();
    }
}
