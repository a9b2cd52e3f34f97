/*
 * Handles a JSON request to re-evaluate one property after another property changed. Execute reads
 * four positional parameters and rebuilds the typed connection properties from the JSON text. It
 * picks the SELECT or the connection editor controller by editor kind and gives that controller
 * editing models for all properties. The controller first refreshes the models, then returns the
 * list of attribute updates, which is wrapped in a response marked successful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Windows;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.JSON.Commands
{
    public class EvaluatePropertyChangeCommand : IJsonRequestCommand
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IPropertiesEditingAdapter propertiesEditingAdapter;
        private readonly IEditorController connectionEditorController;
        private readonly IEditorController selectEditorController;

        /// <summary>
        /// Both controllers share one interface and are told apart by registered names, so the
        /// container must register both names.
        /// </summary>
        public EvaluatePropertyChangeCommand(IConnectionPropertiesFactory connectionPropertiesFactory, 
            IPropertiesEditingAdapter propertiesEditingAdapter,
            [Dependency(RegisteredTypeNames.ConnectionEditorController)]IEditorController connectionEditorController,
            [Dependency(RegisteredTypeNames.SelectEditorController)]IEditorController selectEditorController)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.propertiesEditingAdapter = propertiesEditingAdapter;
            this.connectionEditorController = connectionEditorController;
            this.selectEditorController = selectEditorController;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // userParameters must hold at least four entries, in this order: evaluating property
            // name, changed property name, editor kind, and properties JSON. With fewer entries,
            // the indexing throws.
            var evaluatingPropertyName = userParameters[0];
            var changedPropertyName = userParameters[1];
                
            var editorKind = userParameters[2];
            var propertiesJsonString = userParameters[3];
            var typedConnectionProperties = connectionPropertiesFactory.CreateFromJson(propertiesJsonString, userId, credentialsConnectionString);
            // Only "select", in any letter case, picks the SELECT editor controller. Any other
            // kind, including null, falls back to the connection editor controller.
            var isSelect = "select".Equals(editorKind,StringComparison.InvariantCultureIgnoreCase);
            var editorController = isSelect ? selectEditorController : connectionEditorController;

            var propertyUpdateInfoList = EvaluateProperty(evaluatingPropertyName, changedPropertyName, typedConnectionProperties.PropertiesList, editorController);

            return new Response(propertyUpdateInfoList);
        }

        private List<PropertyUpdateInfo> EvaluateProperty(string evaluatingPropertyName, string changedPropertyName, IEnumerable<Property> properties, IEditorController editorController)
        {
            PropertyModel evaluatingPropertyModel = null;
            PropertyModel changedPropertyModel = null;
            // The models are built once, so both controller calls see the same instances.
            var propertyModels = properties.Select(p =>
            {
                var model = propertiesEditingAdapter.GetEditingModel(p, false);
                // If both names are equal, the else branch never runs, so the changed model stays
                // null. When several properties share a name, the model of the last one is kept.
                if (p.Name == evaluatingPropertyName)
                {
                    evaluatingPropertyModel = model;
                }
                else if (p.Name == changedPropertyName)
                {
                    changedPropertyModel = model;
                }
                return model;
            }).ToList();
            // This runs before EvaluatePropertyChange so that evaluation sees the refreshed
            // models. The earlier ToList has already run the selector, so both captured models are
            // set by this point.
            editorController.UpdatePropertyModels(propertyModels);
            // Either captured model is null when no property has that name.
            return editorController.EvaluatePropertyChange(propertyModels, evaluatingPropertyModel, changedPropertyModel);
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(List<PropertyUpdateInfo> propertyUpdateInfoList)
            {
                UpdateInfoList = propertyUpdateInfoList;
                // Success is set to true whenever a list comes back. Nothing in Execute catches
                // exceptions, so failures leave Execute as exceptions rather than as a false flag.
                Success = true;
            }

            [DataMember(Name = "updateInfoList")]
            public List<PropertyUpdateInfo> UpdateInfoList { get; set; }
        }
    }
}
