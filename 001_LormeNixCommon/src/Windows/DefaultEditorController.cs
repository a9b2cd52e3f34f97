using System;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows
{
    /// <summary>
    /// Evaluates the attribute conditions of the property models and applies the resulting
    /// updates. Each attribute (isVisible, isEnabled, isRequired) is true when all of its
    /// conditions hold: TrueWhenEquals holds when the named property's value equals PropertyValue,
    /// TrueWhenAny when it equals one of the comma-separated PropertyValue entries; the FalseWhen
    /// kinds are their negations.
    /// Custom conditions are left to EvaluatePropertyChangeCustom. Names no WPF type, so it runs
    /// headless.
    /// </summary>
    public class DefaultEditorController : IEditorController
    {
        /// <summary>
        /// The models given to the last UpdatePropertyModels call, enumerated once.
        /// </summary>
        protected List<PropertyModel> propertyModels;

        public virtual void UpdatePropertyModels(IEnumerable<PropertyModel> propertyModels)
        {
            this.propertyModels = propertyModels.ToList();
        }

        public virtual List<PropertyUpdateInfo> EvaluatePropertyChange(IEnumerable<PropertyModel> propertyModels, PropertyModel propertyModel, PropertyModel changedPropertyModel = null)
        {
            var updates = new List<PropertyUpdateInfo>();
            // No model is found for a name that no property has; there is nothing to evaluate.
            if (propertyModel == null || propertyModel.AttributeConditions == null)
                return updates;

            var models = Flatten(propertyModels).ToList();
            foreach (var attribute in propertyModel.AttributeConditions
                .Where(c => c.Type != AttributeConditionType.None && c.Type != AttributeConditionType.Custom)
                .GroupBy(c => c.AttributeName))
            {
                var value = attribute.All(c => IsConditionMet(c, models.FirstOrDefault(m => m.Name == c.PropertyName)));
                updates.Add(PropertyUpdateInfoFactory.CreateBooleanAttributeUpdate(propertyModel.Name, attribute.Key, value));
            }

            if (propertyModel.AttributeConditions.Any(c => c.Type == AttributeConditionType.Custom))
            {
                var customUpdates = EvaluatePropertyChangeCustom(propertyModel, changedPropertyModel);
                if (customUpdates != null)
                    updates.AddRange(customUpdates);
            }

            return updates;
        }

        /// <summary>
        /// Applies value, items and boolean attribute updates to the models of the last
        /// UpdatePropertyModels call; an update for a name no model has is skipped.
        /// </summary>
        public virtual void ApplyPropertyUpdates(List<PropertyUpdateInfo> propertyUpdateInfoList)
        {
            // Controllers answer null when they have no update.
            if (propertyUpdateInfoList == null)
                return;

            var models = Flatten(propertyModels).ToList();
            foreach (var update in propertyUpdateInfoList)
            {
                var model = models.FirstOrDefault(m => m.Name == update.Name);
                if (model == null)
                    continue;

                var booleanUpdate = update as BooleanAttributePropertyUpdateInfo;
                var stringUpdate = update as StringAttributePropertyUpdateInfo;
                var selectListUpdate = update as SelectListPropertyUpdateInfo;
                if (selectListUpdate != null)
                {
                    (model as SelectPropertyModel)?.SetOptions(selectListUpdate.Items.Select(i => new Tuple<string, string>(i.Name, i.Value)).ToList());
                }
                else if (stringUpdate != null && stringUpdate.Attribute == "value")
                {
                    model.Value = stringUpdate.Value;
                }
                else if (booleanUpdate != null)
                {
                    switch (booleanUpdate.Attribute)
                    {
                        case "isVisible":
                            model.IsVisible = booleanUpdate.Value;
                            break;
                        case "isEnabled":
                            model.IsEnabled = booleanUpdate.Value;
                            break;
                        case "isRequired":
                            model.IsRequired = booleanUpdate.Value;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// No command is known here; a connector's controller overrides this.
        /// </summary>
        public virtual List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out IUserNotificationInfo userNotificationInfo)
        {
            userNotificationInfo = null;
            return new List<PropertyUpdateInfo>();
        }

        /// <summary>
        /// Called for a property that has a Custom condition; null means no update.
        /// </summary>
        protected virtual IEnumerable<PropertyUpdateInfo> EvaluatePropertyChangeCustom(PropertyModel propertyModel, PropertyModel changedPropertyModel = null)
        {
            return null;
        }

        private static bool IsConditionMet(AttributeConditionMetadata condition, PropertyModel source)
        {
            switch (condition.Type)
            {
                case AttributeConditionType.TrueWhenEquals:
                    return ValueEquals(source, condition.PropertyValue);
                case AttributeConditionType.FalseWhenEquals:
                    return !ValueEquals(source, condition.PropertyValue);
                case AttributeConditionType.TrueWhenAny:
                    return ValueIsAny(source, condition.PropertyValue);
                case AttributeConditionType.FalseWhenAny:
                    return !ValueIsAny(source, condition.PropertyValue);
                default:
                    return true;
            }
        }

        private static bool ValueIsAny(PropertyModel source, string values)
        {
            return (values ?? string.Empty).Split(',').Any(v => ValueEquals(source, v.Trim()));
        }

        /// <summary>
        /// A checkbox compares as a boolean, so "1" and "true" are the same; other values
        /// compare as exact text, a missing property or value as empty text.
        /// </summary>
        private static bool ValueEquals(PropertyModel source, string expected)
        {
            var booleanSource = source as BooleanPropertyModel;
            if (booleanSource != null)
            {
                int intValue;
                bool boolValue;
                var expectedBoolean = int.TryParse(expected, out intValue) ? intValue > 0 : bool.TryParse(expected, out boolValue) && boolValue;
                return booleanSource.BooleanValue == expectedBoolean;
            }
            return string.Equals(source?.Value ?? string.Empty, expected ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// The models, each followed by its nested models (sub-properties and the properties of
        /// radio options), so conditions and updates can name nested properties too.
        /// </summary>
        private static IEnumerable<PropertyModel> Flatten(IEnumerable<PropertyModel> models)
        {
            foreach (var model in models)
            {
                yield return model;
                var nested = (model.SubPropertyModelList ?? Enumerable.Empty<PropertyModel>())
                    .Concat((model as RadioPropertyModel)?.Options.SelectMany(o => o.Properties) ?? Enumerable.Empty<PropertyModel>());
                foreach (var nestedModel in Flatten(nested))
                    yield return nestedModel;
            }
        }
    }
}
