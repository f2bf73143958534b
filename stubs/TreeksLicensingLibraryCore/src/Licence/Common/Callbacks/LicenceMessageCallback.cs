// A stand-in for the licensing library's callback types (stubs/TreeksLicensingLibraryCore).
namespace TreeksLicensingLibraryCore.Licence.Common.Callbacks;

/// <summary>Receives each message the library reports (a refusal, a notice).</summary>
public delegate void LicenceMessageCallback(string message);
