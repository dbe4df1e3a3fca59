using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Dordevio.Methods.GetStaffLogic.GetStaffDTO
{
    /// <summary>
    /// One staff entry for "GetStaff"; shiftStatus is "1" while the user's session is open, else
    /// "0".
    /// </summary>
    public class GetStaffObjToReturn
    {
        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("shiftStatus")]
        public string ShiftStatus { get; set; }
    }
}
