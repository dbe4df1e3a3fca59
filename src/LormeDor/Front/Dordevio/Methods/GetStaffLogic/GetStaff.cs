/*
 * Builds a GetStaff RPC request from the given users and sends it. GetStaffMethod maps each user
 * to a DTO holding the id, first name, surname and shift status. It wraps that list in a request
 * whose JSON is logged and then passed to the request sender.
 */
using LormeDor.Front.Dordevio.Methods.GetStaffLogic.GetStaffDTO;
using PluginInstance;
using PluginInstance.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System.Collections.Generic;

namespace LormeDor.Front.Dordevio.Methods.GetStaffLogic
{
    class GetStaff
    {
        private const string _methodName = "GetStaff";

        public static void GetStaffMethod(IReadOnlyList<IUser> usersList)
        {
            var readyRequest = new PluginInstance.RpcRequestConstructor<List<GetStaffObjToReturn>>(_methodName, GetUsers(usersList));

            PluginContext.Log.Info(@"
 ************************************** 
 IIKO => dordevio GetStaff: 
 " + readyRequest.ReadyJson + @" 
 ************************************** 
 ");

            RequestHelper.SendRequest(readyRequest.ReadyJson);
        }

        private static List<GetStaffObjToReturn> GetUsers(IReadOnlyList<IUser> usersList)
        {
            // An empty input list gives an empty list, and that empty list is still sent.
            List<GetStaffObjToReturn> Users = new List<GetStaffObjToReturn>();

            foreach (var user in usersList)
            {
                var userName = Resto.Front.Api.PluginContext.Operations.GetUserFullName(user);
                // ShiftStatus becomes the string "1" for an open session and "0" otherwise.
                GetStaffObjToReturn result = new GetStaffObjToReturn
                {
                    Guid = user.Id,
                    Name = userName.FirstName,
                    Surname = userName.LastName,

                    // Convert bool to int
                    ShiftStatus = System.Convert.ToInt32(user.IsSessionOpen).ToString(),
                };

                Users.Add(result);
            }

            return Users;
        }
    }
}
