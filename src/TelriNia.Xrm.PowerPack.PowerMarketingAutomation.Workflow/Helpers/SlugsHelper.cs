/*
 * Fills [%name%] placeholders in text with attribute values from an entity. ReplaceSlugs pairs
 * opening and closing markers, maps each placeholder name to an attribute name and formats the
 * value by its runtime type. Option set values get their display label from attribute metadata
 * through GetOptionSetValueLabel.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers
{
    public class SlugsHelper
    {
        public SlugsHelper()
        {

        }

        public static string ReplaceSlugs(Entity regardingEntity, string Body, IOrganizationService service)
        {
            if (!string.IsNullOrEmpty(Body))
            {
                //Replacement of slugs in the email body based on the regardingentity and recepient
                string slugName = "";
                string slugValue = "";
                string regexSearch = "\\[%";
                string regexSearch1 = "%\\]";
                string text = Body;

                // Both scans run over the unchanged copy in text, so positions stay valid while
                // Body is rewritten. Advancing both together pairs the k-th opener with the k-th
                // closer.
                Match m = Regex.Match(text, regexSearch);
                Match m1 = Regex.Match(text, regexSearch1);

                while (m.Success)
                {
                    // Only a closer after its opener is used. In "Hi [%firstname%]!" the opener is
                    // at 3 and the closer at 14, so the slice starts at 5 with length (14 - 3) - 2
                    // = 9, giving firstname.
                    if (m1.Index > m.Index)
                    {
                        slugName = text.Substring(m.Index + 2, (m1.Index - m.Index) - 2);

                        // Names compare case-insensitively, and only these three special names are
                        // redirected; any other name is used as the attribute name.
                        if (slugName.ToLower() == Constants.ParticipationCount.ToLower())
                            slugValue = Constants.Participations;
                        else if (slugName.ToLower() == Constants.Subtraction.ToLower() || slugName.ToLower() == Constants.Rating.ToLower())
                            slugValue = Constants.Rating;
                        else
                            slugValue = slugName;

                        // The lookup uses the lowercased name, but the replacement uses the
                        // placeholder's original spelling. Replace swaps every occurrence, so a
                        // repeated placeholder is filled at its first pairing. A missing attribute
                        // blanks the placeholder.
                        if (regardingEntity.Contains(slugValue.ToLower()))
                        {
                            // A lookup gives its Name, Money two decimals, Int32 plain digits and
                            // decimal or double the "F" format; any other type uses ToString.
                            string s = regardingEntity.Attributes[slugValue.ToLower()].GetType().FullName;
                            if (s == "Microsoft.Xrm.Sdk.EntityReference")
                                Body = Body.Replace("[%" + slugName + "%]", ((EntityReference)regardingEntity.Attributes[slugValue.ToLower()]).Name);
                            else if (s == "Microsoft.Xrm.Sdk.OptionSetValue")
                                Body = Body.Replace("[%" + slugName + "%]", GetOptionSetValueLabel(regardingEntity.LogicalName, slugValue.ToLower(), ((OptionSetValue)regardingEntity.Attributes[slugValue.ToLower()]).Value, service));
                            else if (s == "Microsoft.Xrm.Sdk.Money")
                                Body = Body.Replace("[%" + slugName + "%]", ((Microsoft.Xrm.Sdk.Money)regardingEntity.Attributes[slugValue.ToLower()]).Value.ToString("F2"));
                            else if (s == "System.Int32")
                                Body = Body.Replace("[%" + slugName + "%]", Convert.ToInt32(regardingEntity.Attributes[slugValue.ToLower()].ToString()).ToString("D"));
                            else if (s == "System.Decimal" || s == "System.Double")
                                Body = Body.Replace("[%" + slugName + "%]", System.Convert.ToDecimal(regardingEntity.Attributes[slugValue.ToLower()].ToString()).ToString("F"));
                            else
                                Body = Body.Replace("[%" + slugName + "%]", regardingEntity.Attributes[slugValue.ToLower()].ToString());
                        }
                        else
                            Body = Body.Replace("[%" + slugName + "%]", "");
                    }
                    m = m.NextMatch();
                    m1 = m1.NextMatch();
                }
            }
            return Body;
        }

        public static string GetOptionSetValueLabel(string entityName, string fieldName, int optionSetValue, IOrganizationService service)
        {
            RetrieveAttributeRequest retrieveAttributeRequest = new RetrieveAttributeRequest();
            retrieveAttributeRequest.EntityLogicalName = entityName;
            retrieveAttributeRequest.LogicalName = fieldName;
            // Also reads unpublished metadata. A non-option-set attribute fails the cast below,
            // and a value with no matching option makes FirstOrDefault return null before Label is
            // read. The result is the label in the calling user's language.
            retrieveAttributeRequest.RetrieveAsIfPublished = true;
            //Execute the request.
            RetrieveAttributeResponse retrieveAttributeResponse = (RetrieveAttributeResponse)service.Execute(retrieveAttributeRequest);
            //Access the retrieved attribute.
            EnumAttributeMetadata retrievedPicklistAttributeMetadata = (EnumAttributeMetadata)
            retrieveAttributeResponse.AttributeMetadata; //Returns EnumAttributeMetadata
                                                         //Get the current options list for the retrieved attribute.
            return retrievedPicklistAttributeMetadata.OptionSet.Options.Where(x => x.Value == optionSetValue)
                .FirstOrDefault().Label.UserLocalizedLabel.Label;
        }
    }
}
