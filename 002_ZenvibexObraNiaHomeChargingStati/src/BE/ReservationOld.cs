/*
 * Plain data holder for a reservation: each property reads and writes its own backing field with
 * no checks, so nothing ensures StartTime precedes EndTime or that SocketCode is set.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ReservationOld
    {
        private Int32 _Id;
        private Int32 _UserId;

        private DateTime _StartTime;
        private DateTime _EndTime;
        private string _SocketCode;

        public Int32 Id { get { return _Id; } set { _Id = value; } }
        public Int32 UserId { get { return _UserId; } set { _UserId = value; } }
   
        public DateTime StartTime { get { return _StartTime; } set { _StartTime = value; } }
        public DateTime EndTime { get { return _EndTime; } set { _EndTime = value; } }
        public string SocketCode { get { return _SocketCode; } set { _SocketCode = value; } }

    }
}
