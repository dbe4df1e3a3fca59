/*
 * Collects every table of every restaurant section into a flat list and sends it as one
 * "SetTables" RPC over the WebSocketLogic instance given to the constructor, logging the JSON
 * first.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization.Sections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using PluginInstance.Methods.SetTablesLogic.SetTableDTO;
using System.Reactive.Linq;

namespace PluginInstance.Methods.SetTablesLogic
{
    class SetTables
    {
        public SetTables(WebSocketLogic WebSocket)
        {
            WebSocketLogic = WebSocket;
        }

        public WebSocketLogic WebSocketLogic { get; set; }

        public void SetTablesMethod()
        {
            string method = "SetTables";

            List<TablesToSend> collapsedObjects = new List<TablesToSend>();

            foreach (var section in PluginContext.Operations.GetRestaurantSections())
            {
                foreach (var table in section.Tables)
                {
                    // The table number becomes the name, so two sections with the same numbering
                    // yield equal names, told apart only by HallId.
                    string strName = table.Number.ToString();

                    collapsedObjects.Add(new TablesToSend
                    {
                        TableId = table.Id.ToString(),
                        Name = strName,
                        HallId = section.Id.ToString()
                    });
                }
            }

            RpcRequestConstructor<TablesToSend[]> request = new RpcRequestConstructor<TablesToSend[]>(method, collapsedObjects.ToArray());
            PluginContext.Log.Info("\n ************************************** \n IIKO => dordevio " + method + ": \n " + request.ReadyJson + " \n ************************************** \n ");

            // Sends through the WebSocketLogic held in the property, which the constructor sets;
            // replacing it redirects later calls.
            WebSocketLogic.WebSocket.Send(request.ReadyJson);
        }
    }
}
