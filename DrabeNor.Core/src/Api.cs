/*
 * Shared contracts for the core library: identifiers for agent settings, plus interfaces for
 * running external commands, querying an agent identity by token, and checking an installer's
 * signature before it runs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrabeNor.Core;

public enum ClawSettingId{SessionReset,DirectScope,TypeResets,ChannelResets,DeniedTools}

public interface ICommandRunner{Task<string>RunAsync(string executable,IReadOnlyList<string>arguments,CancellationToken cancellationToken=default);}
public interface IIdentityClient{Task<AgentIdentity>QueryAsync(string token,CancellationToken cancellationToken=default);}
/// <summary>Verifies Authenticode and signer thumbprint without starting the installer.</summary>
public interface IInstallerVerifier{Task VerifyAsync(string file,string publisherThumbprint);}
