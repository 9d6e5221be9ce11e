namespace DrabeNor.Core;

/// <summary>
/// A refusal or failure whose message is written for the user and shown as is.
/// </summary>
public sealed class ManagerException(string message) : Exception(message);
