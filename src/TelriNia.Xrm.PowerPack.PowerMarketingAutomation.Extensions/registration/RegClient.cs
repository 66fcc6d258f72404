using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace A
{
		internal class AssemblyInfoAttribute : Attribute
		{
			public AssemblyInfoAttribute(string str) { }
		}
}

[GeneratedCode("System.ServiceModel", "4.0.0.0"), DebuggerStepThrough, MessageContract(WrapperName="Retrieve", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class RetrieveRequest
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
	public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
	public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
	public RetrieveRequest()
	{
	}
	public RetrieveRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo)
	{
		this.ofinfo = ofinfo;
		this.verinfo = verinfo;
	}
}

[GeneratedCode("System.ServiceModel", "4.0.0.0"), MessageContract(WrapperName="RetrieveResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true), DebuggerStepThrough]
public class RetrieveResponse
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
	public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults RetrieveResult;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
	public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
	public RetrieveResponse()
	{
	}
	public RetrieveResponse(TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults RetrieveResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		this.RetrieveResult = RetrieveResult;
		this.err = err;
	}
}

[DebuggerStepThrough, GeneratedCode("System.ServiceModel", "4.0.0.0"), MessageContract(WrapperName="Submit", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitRequest
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=2)]
    public TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=3)]
	public string strEula;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=4)]
	public string strServerUrl;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=5)]
	public string strUserCountEncrypted;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=6)]
	public string strOrgFriendlyName;
	public SubmitRequest()
	{
	}
	public SubmitRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata, string strEula, string strServerUrl, string strUserCountEncrypted, string strOrgFriendlyName)
	{
		this.ofinfo = ofinfo;
		this.verinfo = verinfo;
		this.regdata = regdata;
		this.strEula = strEula;
		this.strServerUrl = strServerUrl;
		this.strUserCountEncrypted = strUserCountEncrypted;
		this.strOrgFriendlyName = strOrgFriendlyName;
	}
}

[GeneratedCode("System.ServiceModel", "4.0.0.0"), MessageContract(WrapperName="SubmitResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true), DebuggerStepThrough]
public class SubmitResponse
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
    public TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults SubmitResult;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
    public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
	public SubmitResponse()
	{
	}
	public SubmitResponse(TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults SubmitResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		this.SubmitResult = SubmitResult;
		this.err = err;
	}
}

[GeneratedCode("System.ServiceModel", "4.0.0.0"), DebuggerStepThrough, MessageContract(WrapperName="Unsubscribe", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UnsubscribeRequest
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
	public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
	public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
	public UnsubscribeRequest()
	{
	}
	public UnsubscribeRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo)
	{
		this.ofinfo = ofinfo;
		this.verinfo = verinfo;
	}
}

[DebuggerStepThrough, GeneratedCode("System.ServiceModel", "4.0.0.0"), MessageContract(WrapperName="UnsubscribeResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UnsubscribeResponse
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
	public TelriNia.Xrm.PowerPack.RegistrationService.Status UnsubscribeResult;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
	public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
	public UnsubscribeResponse()
	{
	}
	public UnsubscribeResponse(TelriNia.Xrm.PowerPack.RegistrationService.Status UnsubscribeResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		this.UnsubscribeResult = UnsubscribeResult;
		this.err = err;
	}
}

[GeneratedCode("System.ServiceModel", "4.0.0.0"), DebuggerStepThrough, MessageContract(WrapperName="GetLicenseKey", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class GetLicenseKeyRequest
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
	public TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
	public TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=2)]
	public string strUserCount;
	public GetLicenseKeyRequest()
	{
	}
	public GetLicenseKeyRequest(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, string strUserCount)
	{
		this.ofinfo = ofinfo;
		this.verinfo = verinfo;
		this.strUserCount = strUserCount;
	}
}

[MessageContract(WrapperName="GetLicenseKeyResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true), GeneratedCode("System.ServiceModel", "4.0.0.0"), DebuggerStepThrough]
public class GetLicenseKeyResponse
{
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=0)]
	public string GetLicenseKeyResult;
	[MessageBodyMember(Namespace="http://tempuri.org/", Order=1)]
	public TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err;
	public GetLicenseKeyResponse()
	{
	}
	public GetLicenseKeyResponse(string GetLicenseKeyResult, TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		this.GetLicenseKeyResult = GetLicenseKeyResult;
		this.err = err;
	}
}

[GeneratedCode("System.ServiceModel", "4.0.0.0"), DebuggerStepThrough]
public class RegisterClient : ClientBase<IRegister>, IRegister
{
	public RegisterClient()
	{
	}
	public RegisterClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
	{
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	RetrieveResponse IRegister.Retrieve(RetrieveRequest request)
	{
		return base.Channel.Retrieve(request);
	}
	public TelriNia.Xrm.PowerPack.RegistrationService.RetrieveResults Retrieve(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		RetrieveRequest request = new RetrieveRequest();
		request.ofinfo = ofinfo;
		request.verinfo = verinfo;
		RetrieveResponse response = ((IRegister) this).Retrieve(request);
		err = response.err;
		return response.RetrieveResult;
	}

	public System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request)
	{
		return base.Channel.RetrieveAsync(request);
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	SubmitResponse IRegister.Submit(SubmitRequest request)
	{
		return base.Channel.Submit(request);
	}
	public TelriNia.Xrm.PowerPack.RegistrationService.SubmitResults Submit(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, TelriNia.Xrm.PowerPack.RegistrationService.RegFormValues regdata, string strEula, string strServerUrl, string strUserCountEncrypted, string strOrgFriendlyName, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		SubmitRequest request = new SubmitRequest();
		request.ofinfo = ofinfo;
		request.verinfo = verinfo;
		request.regdata = regdata;
		request.strEula = strEula;
		request.strServerUrl = strServerUrl;
		request.strUserCountEncrypted = strUserCountEncrypted;
		request.strOrgFriendlyName = strOrgFriendlyName;
		SubmitResponse response = ((IRegister) this).Submit(request);
		err = response.err;
		return response.SubmitResult;
	}

	public System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request)
	{
		return base.Channel.SubmitAsync(request);
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	UnsubscribeResponse IRegister.Unsubscribe(UnsubscribeRequest request)
	{
		return base.Channel.Unsubscribe(request);
	}
	public TelriNia.Xrm.PowerPack.RegistrationService.Status Unsubscribe(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		UnsubscribeRequest request = new UnsubscribeRequest();
		request.ofinfo = ofinfo;
		request.verinfo = verinfo;
		UnsubscribeResponse response = ((IRegister) this).Unsubscribe(request);
		err = response.err;
		return response.UnsubscribeResult;
	}

	public System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request)
	{
		return base.Channel.UnsubscribeAsync(request);
	}

	[EditorBrowsable(EditorBrowsableState.Advanced)]
	GetLicenseKeyResponse IRegister.GetLicenseKey(GetLicenseKeyRequest request)
	{
		return base.Channel.GetLicenseKey(request);
	}
	public string GetLicenseKey(TelriNia.Xrm.PowerPack.RegistrationService.OrgFeatureInfo ofinfo, TelriNia.Xrm.PowerPack.RegistrationService.VersionInfo verinfo, string strUserCount, out TelriNia.Xrm.PowerPack.RegistrationService.ErrorCode err)
	{
		GetLicenseKeyRequest request = new GetLicenseKeyRequest();
		request.ofinfo = ofinfo;
		request.verinfo = verinfo;
		request.strUserCount = strUserCount;
		GetLicenseKeyResponse response = ((IRegister) this).GetLicenseKey(request);
		err = response.err;
		return response.GetLicenseKeyResult;
	}

	public System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request)
	{
		return base.Channel.GetLicenseKeyAsync(request);
	}
}
