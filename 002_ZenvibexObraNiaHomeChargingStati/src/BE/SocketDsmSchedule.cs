/*
 * Holds one socket's cyclic and one-time DSM schedules. Both lists start empty, so entries can be
 * added right after construction.
 */
using System.Collections.Generic;
using System.Text;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class SocketDsmSchedule
    {
        public string ChSocCode { get; set; }

        public List<DsmSchedule> Cyclic { get; set; }

        public List<DsmSchedule> OneTime { get; set; }

        public SocketDsmSchedule()
        {
            Cyclic = new List<DsmSchedule>();
            OneTime = new List<DsmSchedule>();
        }

        /// <summary>
        /// Builds a header naming the socket code, then one line per one-time entry, then one line
        /// per cyclic entry, each from DsmSchedule.ToString.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("SocketDsmSchedule(soc ").Append(ChSocCode).Append(") : ").AppendLine();

            foreach (var item in OneTime)
                sb.AppendLine(item.ToString());

            foreach (var item in Cyclic)
                sb.AppendLine(item.ToString());

            return sb.ToString();
        }
    }
}
