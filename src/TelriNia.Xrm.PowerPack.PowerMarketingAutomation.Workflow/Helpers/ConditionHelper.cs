/*
 * Turns condition records into condition models. ConditionFromEntity reads a record's name, option
 * set type and validation day count, and resolves the type through
 * ConditionTypeFromOptionSetValue.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Conditions;
using System;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers
{
    public class ConditionHelper
    {
        public ConditionHelper()
        {

        }

        public static BaseCondition ConditionFromEntity(Entity entity)
        {
            string name = entity.GetAttributeValue<string>(Constants.Entities.yas_name);
            ConditionType type = ConditionTypeFromOptionSetValue(entity.GetAttributeValue<OptionSetValue>(Constants.Entities.yas_actiontype));
            // GetAttributeValue returns the type's default when the column is absent, so a missing
            // day count reads as 0.
            int validationDays = entity.GetAttributeValue<int>(Constants.Entities.yas_validationdays);

            switch (type)
            {
                default:
                    throw new Exception(Constants.Error.WrongType);
            }
        }

        public static ConditionType ConditionTypeFromOptionSetValue(OptionSetValue type)
        {
            // Five option values are recognized and others throw. Enum ordinals don't follow the
            // option values: 722710001 maps to PowerEmailURLClick, ordinal 2, because
            // PowerEmailSent sits at 1. Casting the offset to ConditionType would give the wrong
            // member.
            switch (type.Value)
            {
                case 722710000:
                    return ConditionType.PowerEmailOpen;
                case 722710001:
                    return ConditionType.PowerEmailURLClick;
                case 722710002:
                    return ConditionType.PowerShareAttachmentOpen;
                case 722710003:
                    return ConditionType.PowerSMSMessageReceived;
                case 722710004:
                    return ConditionType.PowerWebTrafficVisit;
                default:
                    throw new Exception(Constants.Error.WrongType);
            }
        }
    }
}
