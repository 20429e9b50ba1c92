using System;
using System.Security.Cryptography;

/// <summary>
/// Immutable description of what the host should do. Action chooses between the owner, launch and
/// setup paths, and the fields carry their paths and hash.
/// </summary>
sealed class LauncherHostPlan {
  public readonly LauncherHostAction Action; public readonly string Root; public readonly string Source,Target,WorkingDirectory,Hash;
  public LauncherHostPlan(LauncherHostAction action,string root,string source,string target,string workingDirectory,string hash){ Action=action; Root=root; Source=source; Target=target; WorkingDirectory=workingDirectory; Hash=hash; }
}
