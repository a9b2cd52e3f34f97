/*
 * Turns a connector Property description into the model that edits it, choosing the model class
 * from the property's input type. Sub-properties are converted recursively first. The resulting
 * model then gets its required flag and its commands, and sub-property models also hide their
 * label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Windows.Connection;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows
{
    public class DefaultPropertiesEditingAdapter : IPropertiesEditingAdapter
    {
        public PropertyModel GetEditingModel(Property property, bool isSubProperty = false)
        {
            // Sub-property models are built for every input type, but only the checkbox and select
            // models receive them.
            List<PropertyModel> subPropertyEditingModels = null;
            if (property.SubPropertyList != null)
            {
                subPropertyEditingModels = new List<PropertyModel>(property.SubPropertyList
                    .Select((prop => GetEditingModel(prop, true))));
            }

            PropertyModel model;
            // The input type is matched ignoring case; any value not listed falls back to
            // StringPropertyModel.
            switch (property.InputType.ToLower(CultureInfo.InvariantCulture))
            {
                case "none":
                    model = new EmptyPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.Value);
                    break;
                case "password":
                    model = new EncryptedPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, property.Value);
                    break;
                case "checkbox":
                    model = new BooleanPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, subPropertyEditingModels, property.Value);
                    break;
                case "radio":
                    var radioInputProperty = property as RadioOptionsProperty;
                    var radioInputOptions = radioInputProperty.OptionsList.Options;
                    model = new RadioPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, true, radioInputOptions, property.DependencyIndex, property.Value);
                    break;
                case "select":
                    // The options stay null when the property has no input options or no items;
                    // with no input options, the static-collection flag passed below is false as
                    // well.
                    IEnumerable<Tuple<string, string>> options = null;
                    if (property.InputOptions != null && property.InputOptions.Items != null)
                        options = property.InputOptions.Items.Select(x => new Tuple<string, string>(x.Name, x.Value));

                    model = new SelectPropertyModel(property.Name, property.DisplayName,  property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, subPropertyEditingModels, property.InputOptions != null && property.InputOptions.IsStaticCollection, options, property.DependencyIndex, property.Value);
                    break;

                case "keyvaluepairs":
                    model = new KeyValuePairPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, (property as NameValuePairCollectionProperty).NameValuePairs.ToList(), property.Value);
                    break;
                case "multilinetext":
                    model = new MultilineStringPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, property.Value);
                    break;
                default:
                    model = new StringPropertyModel(property.Name, property.DisplayName, property.Description, property.GroupName, property.StyleName, property.AttributeConditionList, property.Value);
                    break;
            }

            model.IsRequired = property.IsRequired;

            // Each command is bound to the new model's ExecuteCommandHandler, so running a command
            // goes through the model it belongs to.
            if (property.Commands != null)
                property.Commands.ForEach(cmd=>model.Commands.Add(new CommandViewModel(cmd.Id, cmd.DisplayName, cmd.Description, model.ExecuteCommandHandler, cmd.IsEnabled, cmd.IsVisible)));

            // Nested models drop their label and clear both shared size group names, leaving the
            // parent's name and value column sizing.
            if (isSubProperty)
            {
                model.IsLabelVisible = false;
                model.NameColumnSharedSizeGroupName = null;
                model.ValueColumnSharedSizeGroupName = null;
            }

            return model;
        }

    }
}
