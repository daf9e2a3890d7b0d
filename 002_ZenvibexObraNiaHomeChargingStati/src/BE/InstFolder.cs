/*
 * Extends InstFile into a tree node whose file and subfolder lists start empty, not null.
 */
using System.Collections.Generic;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class InstFolder : InstFile
    {
        public List<InstFile> Files = new List<InstFile>();
        public List<InstFolder> Folders = new List<InstFolder>();
    }
}
