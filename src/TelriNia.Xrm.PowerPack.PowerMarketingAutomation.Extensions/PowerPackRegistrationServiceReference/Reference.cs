namespace TelriNia.Xrm.PowerPack.RegistrationService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="PayInfo")]
    public class PayInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string addressLine1Field;
        
        private string addressLine2Field;
        
        private string cCCVNumberField;
        
        private System.Nullable<int> cCExpirationMonthField;
        
        private System.Nullable<int> cCExpirationYearField;
        
        private string cCNameField;
        
        private string cCNumberField;
        
        private System.Nullable<int> cCTypeField;
        
        private string cityField;
        
        private string countryField;
        
        private string postalCodeField;
        
        private string stateOrProvinceField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AddressLine1 {
            get {
                return this.addressLine1Field;
            }
            set {
#pragma warning disable BCL0020
                this.addressLine1Field = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AddressLine2 {
            get {
                return this.addressLine2Field;
            }
            set {
#pragma warning disable BCL0020
                this.addressLine2Field = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CCCVNumber {
            get {
                return this.cCCVNumberField;
            }
            set {
#pragma warning disable BCL0020
                this.cCCVNumberField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> CCExpirationMonth {
            get {
                return this.cCExpirationMonthField;
            }
            set {
                this.cCExpirationMonthField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> CCExpirationYear {
            get {
                return this.cCExpirationYearField;
            }
            set {
                this.cCExpirationYearField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CCName {
            get {
                return this.cCNameField;
            }
            set {
#pragma warning disable BCL0020
                this.cCNameField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CCNumber {
            get {
                return this.cCNumberField;
            }
            set {
#pragma warning disable BCL0020
                this.cCNumberField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> CCType {
            get {
                return this.cCTypeField;
            }
            set {
                this.cCTypeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string City {
            get {
                return this.cityField;
            }
            set {
#pragma warning disable BCL0020
                this.cityField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Country {
            get {
                return this.countryField;
            }
            set {
#pragma warning disable BCL0020
                this.countryField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PostalCode {
            get {
                return this.postalCodeField;
            }
            set {
#pragma warning disable BCL0020
                this.postalCodeField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StateOrProvince {
            get {
                return this.stateOrProvinceField;
            }
            set {
#pragma warning disable BCL0020
                this.stateOrProvinceField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="Registrant")]
    public class Registrant : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string firstNameField;
        
        private string lastNameField;
        
        private string companyField;
        
        private string mainPhoneField;
        
        private string emailAddressField;
        
        private string addressLine1Field;
        
        private string addressLine2Field;
        
        private string cityField;
        
        private string stateOrProvinceField;
        
        private string postalCodeField;
        
        private string countryField;
        
        private bool allowPhoneField;
        
        private bool allowSMSField;
        
        private bool allowEmailField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FirstName {
            get {
                return this.firstNameField;
            }
            set {
#pragma warning disable BCL0020
                this.firstNameField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastName {
            get {
                return this.lastNameField;
            }
            set {
#pragma warning disable BCL0020
                this.lastNameField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=2)]
        public string Company {
            get {
                return this.companyField;
            }
            set {
#pragma warning disable BCL0020
                this.companyField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=3)]
        public string MainPhone {
            get {
                return this.mainPhoneField;
            }
            set {
#pragma warning disable BCL0020
                this.mainPhoneField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=4)]
        public string EmailAddress {
            get {
                return this.emailAddressField;
            }
            set {
#pragma warning disable BCL0020
                this.emailAddressField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=5)]
        public string AddressLine1 {
            get {
                return this.addressLine1Field;
            }
            set {
#pragma warning disable BCL0020
                this.addressLine1Field = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=6)]
        public string AddressLine2 {
            get {
                return this.addressLine2Field;
            }
            set {
#pragma warning disable BCL0020
                this.addressLine2Field = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=7)]
        public string City {
            get {
                return this.cityField;
            }
            set {
#pragma warning disable BCL0020
                this.cityField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=8)]
        public string StateOrProvince {
            get {
                return this.stateOrProvinceField;
            }
            set {
#pragma warning disable BCL0020
                this.stateOrProvinceField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=9)]
        public string PostalCode {
            get {
                return this.postalCodeField;
            }
            set {
#pragma warning disable BCL0020
                this.postalCodeField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=10)]
        public string Country {
            get {
                return this.countryField;
            }
            set {
#pragma warning disable BCL0020
                this.countryField = (value != null) ? System.Uri.UnescapeDataString(value) : "";
#pragma warning restore BCL0020
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=11)]
        public bool AllowPhone {
            get {
                return this.allowPhoneField;
            }
            set {
                this.allowPhoneField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=12)]
        public bool AllowSMS {
            get {
                return this.allowSMSField;
            }
            set {
                this.allowSMSField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Order=13)]
        public bool AllowEmail {
            get {
                return this.allowEmailField;
            }
            set {
                this.allowEmailField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="ErrorCode")]
    public class ErrorCode : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private int CodeField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Code {
            get {
                return this.CodeField;
            }
            set {
                this.CodeField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="SubmitResults")]
    public class SubmitResults : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string LicenseKeyField;
        
        private TelriNia.Xrm.PowerPack.RegistrationService.Status StatusField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LicenseKey {
            get {
                return this.LicenseKeyField;
            }
            set {
                this.LicenseKeyField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.RegistrationService.Status Status {
            get {
                return this.StatusField;
            }
            set {
                this.StatusField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="OrgFeatureInfo")]
    public class OrgFeatureInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string featureCodeField;
        
        private System.Guid orgIdField;
        
        private string uniqueOrgNameField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FeatureCode {
            get {
                return this.featureCodeField;
            }
            set {
                this.featureCodeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid OrgId {
            get {
                return this.orgIdField;
            }
            set {
                this.orgIdField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UniqueOrgName {
            get {
                return this.uniqueOrgNameField;
            }
            set {
                this.uniqueOrgNameField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="VersionInfo")]
    public class VersionInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string componentVersionField;
        
        private string cRMVersionField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ComponentVersion {
            get {
                return this.componentVersionField;
            }
            set {
                this.componentVersionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CRMVersion {
            get {
                return this.cRMVersionField;
            }
            set {
                this.cRMVersionField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="RegFormValues")]
    public class RegFormValues : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private TelriNia.Xrm.PowerPack.RegistrationService.Registrant registrantField;
        
        private TelriNia.Xrm.PowerPack.RegistrationService.PayInfo payInfoField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.RegistrationService.Registrant Registrant {
            get {
                return this.registrantField;
            }
            set {
                this.registrantField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public TelriNia.Xrm.PowerPack.RegistrationService.PayInfo PayInfo {
            get {
                return this.payInfoField;
            }
            set {
                this.payInfoField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="RetrieveResults")]
    public class RetrieveResults : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationS" +
        "ervice", Name="Status")]
    public class Status : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
}
