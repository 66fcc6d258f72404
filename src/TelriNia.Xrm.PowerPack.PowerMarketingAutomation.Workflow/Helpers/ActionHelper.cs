/*
 * Builds action models from automation action records read through the organization service. The
 * two list methods query the action records linked to one description record, split by a boolean
 * column into a true list and a false list. They hand each record to ActionFromEntity, which reads
 * the type, name and value columns and converts the option set type with
 * ActionTypeFromOptionSetValue. All members are static and share no state.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions;
using System;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers
{
    public class ActionHelper
    {
        public ActionHelper()
        {
            
        }

        /// <summary>
        /// Returns one entry per linked action record whose true-list flag equals true, or an empty
        /// list when none match. Only the type, name and value columns are fetched, which are the
        /// ones ActionFromEntity reads. No sort order is set, so the list follows the order the
        /// service returns.
        /// </summary>
        public static List<BaseAction> TrueActionListFromMarketingAutomationDescriptionEntity(Entity madEntity, IOrganizationService service)
        {
            var retval = new List<BaseAction>();

            var query = new QueryExpression(Constants.Entities.yas_powermarketingautomationaction);
            query.ColumnSet = new ColumnSet(Constants.Entities.yas_actiontype, Constants.Entities.yas_name, Constants.Entities.yas_actionvalue);

            var filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(Constants.Entities.yas_powermarketingautomationdescription, ConditionOperator.Equal, madEntity.Id);
            filter.AddCondition(Constants.Attributes.Trueactionlist, ConditionOperator.Equal, true);

            query.Criteria.AddFilter(filter);

            var actions = service.RetrieveMultiple(query);
            foreach (var i in actions.Entities)
            {
                retval.Add(ActionFromEntity(i, service));
            }

            return retval;
        }

        /// <summary>
        /// Same query as the true-list method except the flag must equal false, so a record lands
        /// in at most one of the two lists.
        /// </summary>
        public static List<BaseAction> FalseActionListFromMarketingAutomationDescriptionEntity(Entity madEntity, IOrganizationService service)
        {
            var retval = new List<BaseAction>();

            var query = new QueryExpression(Constants.Entities.yas_powermarketingautomationaction);
            query.ColumnSet = new ColumnSet(Constants.Entities.yas_actiontype, Constants.Entities.yas_name, Constants.Entities.yas_actionvalue);

            var filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition(Constants.Entities.yas_powermarketingautomationdescription, ConditionOperator.Equal, madEntity.Id);
            filter.AddCondition(Constants.Attributes.Trueactionlist, ConditionOperator.Equal, false);

            query.Criteria.AddFilter(filter);

            var actions = service.RetrieveMultiple(query);
            foreach (var i in actions.Entities)
            {
                retval.Add(ActionFromEntity(i, service));
            }

            return retval;
        }

        public static BaseAction ActionFromEntity(Entity baEntity, IOrganizationService service)
        {
            // A record without the type column gives a null OptionSetValue, which
            // ActionTypeFromOptionSetValue dereferences.
            ActionType actionType = ActionTypeFromOptionSetValue(baEntity.GetAttributeValue<OptionSetValue>(Constants.Entities.yas_actiontype));
            string name = baEntity.GetAttributeValue<string>(Constants.Entities.yas_name);
            string actionValue = baEntity.GetAttributeValue<string>(Constants.Entities.yas_actionvalue);

            switch (actionType)
            {
                default:
                    throw new Exception(Constants.Error.WrongType);
            }
        }

        public static ActionType ActionTypeFromOptionSetValue(OptionSetValue type)
        {
            // Each option value is matched explicitly, so 722710002 becomes RunWorkflow. Only
            // three values are recognized, and any other value throws with
            // Constants.Error.WrongType.
            switch (type.Value)
            {
                case 722710000:
                    return ActionType.SendEmail;
                case 722710001:
                    return ActionType.SendSMS;
                case 722710002:
                    return ActionType.RunWorkflow;
                default:
                    throw new Exception(Constants.Error.WrongType);
            }
        }
    }
}
