namespace VelleTor.Core.Licensing;

/// <summary>
/// The outcome of activating a key. The state is what the server may do right away, cloud or
/// no. The cloud half is reported separately: a server with no cloud registration, or a cloud
/// that cannot be reached, keeps the key and works — it is exactly what a license file does.
/// </summary>
public sealed record LicenseActivation(LicenseState State, Cloud.CloudActivationStatus CloudStatus);
