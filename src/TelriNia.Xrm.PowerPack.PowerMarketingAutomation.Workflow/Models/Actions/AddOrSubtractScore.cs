using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    /// <summary>
    /// Class that defines the  AddOrSubtract Score. This class will allow Score to be Added or Subtract based on th Value provided. 
    /// </summary>
    [DataContract()]
    public class AddOrSubtractScore : BaseAction
    {
        /// <summary>
        /// Only the exact, case-sensitive values "Add" and "Subtract" change the score; any other
        /// non-blank value writes the current score back unchanged and still returns true.
        /// </summary>
        [DataMember()]
        public String Operator { get; set; }

        /// <summary>
        /// Applied as given, so a negative Value reverses the direction: Add with -3 takes a score
        /// of 10 to 7.
        /// </summary>
        [DataMember()]
        public int Value { get; set; }

        /// <summary>
        /// The function accepts organisation service and entity reference object as a parameter. 
        /// This function will execute the lead scoring by adding or subtracting defined score for 
        /// a incoming entity that has met a condition and the action is launched along with parameters. 
        /// </summary>
        /// <param name="service">
        /// organisation service object based on the target CRM instance.
        /// </param>
        /// <param name="regardingEntity">
        /// The incoming entity reference for the current principal crm entity from a workflow.
        /// </param>
        public override bool Execute(IOrganizationService service, EntityReference regardingEntity)
        {
            Common.ThrowIfEntityReferenceIsNull(regardingEntity);

            //Get the incoming properties
            var oper = Operator;
            var value = Value;

            //check for empty argument exceptions.
            if (string.IsNullOrWhiteSpace(oper)) throw new ArgumentException("operator");

            var isSuccess = false;

            // The checks above sit outside the try, so their exceptions reach the caller as
            // thrown; anything failing below is rewrapped.
            try
            {

                var typeOfEntity = "";
                //the power lead score inherits from contact or lead depanding upon the type of incoming entity.
                switch (regardingEntity.LogicalName)
                {
                    case "contact":
                        typeOfEntity = "powerleadscorings_contact";
                        break;

                    case "lead":
                        typeOfEntity = "powerleadscorings_lead";
                        break;
                    default:
                        break;
                }
                //fetch xml to get the current score of the incoming entity
                var sFetchXml = string.Format(@"<fetch distinct='false' mapping='logical' output-format='xml-platform' version='1.0'>
                                                <entity name='{0}' enableprefiltering='1' prefilter='{1}'> 
                                                <attribute name='powerleadscoringscore' /> 
                                                 <attribute name='powerleadscoringsid' /> 
                                                 <filter> 
                                                 <condition attribute='{0}id' operator='eq' value='{2}' /> 
                                                  </filter> 
                                                  </entity> 
                                                  </fetch>", regardingEntity.LogicalName, typeOfEntity, regardingEntity.Id);

                // The query reads the record named by the reference, matched on its own
                // {logicalName}id column, with the relationship chosen above as prefilter.
                var fetchExp = new FetchExpression(sFetchXml);

                // No matching row means nothing is written and false is returned rather than an
                // exception.
                if (service.RetrieveMultiple(fetchExp).Entities.Count > 0)
                {

                    //get the current score from the customer entity and perform addition or subtraction.
                    var currentScore = service.RetrieveMultiple(fetchExp).Entities[0].GetAttributeValue<Int32>("powerleadscoringscore");
                    // GetAttributeValue yields 0 for an empty score column, so an unscored record
                    // starts from 0: Add 5 gives 5.
                    var totalIncludingScore = currentScore;
                    if (oper == "Add")
                    {
                        totalIncludingScore = currentScore + value;
                    }
                    else if (oper == "Subtract")
                    {
                        totalIncludingScore = currentScore - value;
                    }
                    var entityUpdate = new Entity(regardingEntity.LogicalName);
                    entityUpdate.Id = regardingEntity.Id;
                    entityUpdate["powerleadscoringscore"] = totalIncludingScore;
                    service.Update(entityUpdate);


                    isSuccess = true;
                }
                else
                {
                    isSuccess = false;
                }


            }
            catch (Exception e)
            {
                // The caught exception is formatted into the message text, not attached as
                // InnerException.
                throw new InvalidOperationException(string.Format("An error has occurred trying to perform the Lead Scoring workflow : {0}", e));
            }

            return isSuccess;
        }

        //DataContract and DataMember is meant for serialization

    }
}
