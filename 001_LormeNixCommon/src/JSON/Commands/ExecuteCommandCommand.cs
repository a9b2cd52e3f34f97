/*
 * Runs an editor command on one of two injected editor controllers and returns the property
 * updates it produces. The second user parameter picks the controller: "select" in any casing goes
 * to the select controller, and any other value goes to the connection controller. The select
 * branch builds connection properties from the stored connection string and passes the third
 * parameter through as raw command parameters. The connection branch instead rebuilds connection
 * properties from JSON held in that third parameter. Both branches wrap the controller's update
 * list and its out notification in the same Response.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Windows;
using LormeNix.Common.Windows.Connection;
using LormeNix.Common.Windows.Select;

namespace LormeNix.Common.JSON.Commands
{
    public class ExecuteCommandCommand : IJsonRequestCommand
    {
        /// <summary>
        /// Both controllers share one interface; Unity tells them apart by the registered names on
        /// the constructor parameters.
        /// </summary>
        private readonly IEditorController connectionEditorController;
        private readonly IEditorController selectEditorController;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private const string SelectControllerType = "select";

        public ExecuteCommandCommand(IConnectionPropertiesFactory connectionPropertiesFactory,
            [Dependency(RegisteredTypeNames.ConnectionEditorController)] IEditorController connectionEditorController,
            [Dependency(RegisteredTypeNames.SelectEditorController)] IEditorController selectEditorController)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectionEditorController = connectionEditorController;
            this.selectEditorController = selectEditorController;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // userParameters must hold at least three entries, since index 2 is read on both
            // branches; fewer entries throw IndexOutOfRangeException.
            var command = userParameters[0];
            var editorType = userParameters[1];

            // Equals is called on the constant, so a null editor type yields false and takes the
            // connection branch instead of throwing.
            var selectController = SelectControllerType.Equals(editorType, StringComparison.InvariantCultureIgnoreCase);

            if (selectController)
            {
                var commandParameters = userParameters[2];
                // On this branch the connection comes from the stored connection string; the third
                // parameter is not parsed here.
                var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);
                IUserNotificationInfo userNotificationInfo;
                var selectParams = new SelectDialogCommandParameters( connectionProperties, commandParameters);
                var selectPropertyUpdateInfo = this.selectEditorController.ExecuteCommand(command, selectParams, out userNotificationInfo);
                return new Response(selectPropertyUpdateInfo, userNotificationInfo);
            }
            else
            {
                var propertiesJson = userParameters[2];
                // On this branch the connection is built from the JSON in the third parameter, and
                // connectionString is not used.
                var connectionProperties = this.connectionPropertiesFactory.CreateFromJson(propertiesJson, userId, credentialsConnectionString);
                IUserNotificationInfo userNotificationInfo;
                var connectionDialogCommandParameters = new ConnectionDialogCommandParameters( connectionProperties);
                var propertyUpdateInfo = this.connectionEditorController.ExecuteCommand(command, connectionDialogCommandParameters, out userNotificationInfo);
                return new Response(propertyUpdateInfo, userNotificationInfo);
            }
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(List<PropertyUpdateInfo> propertyUpdateInfoList, IUserNotificationInfo userNotificationInfo)
            {
                this.UpdateInfoList = propertyUpdateInfoList;
                // The 'as' cast leaves UserNotificationInfo null when the controller returns some
                // other IUserNotificationInfo implementation, so no notification is serialized.
                this.UserNotificationInfo = userNotificationInfo as UserNotificationInfo;
                // Success is set to true unconditionally, so this response never reports failure
                // on its own.
                Success = true;
            }
            /// <summary>
            /// These DataMember names are the camel-case keys the JSON client reads.
            /// </summary>
            [DataMember(Name = "updateInfoList")]
            public List<PropertyUpdateInfo> UpdateInfoList { get; set; }

            [DataMember(Name = "userNotificationInfo")]
            public UserNotificationInfo UserNotificationInfo { get; set; }
        }
    }
}
