using System;

namespace ObneVio {
 /// <summary>What TrialManager stores for the one trial of this installation.</summary>
 internal sealed class TrialState {
  public string InstallationId = "";
  public DateTime StartedUtc;
  public DateTime LastSeenUtc;
  public int EmailSent;
  public int EmailTests;
  public int SmsSegments;
 }

 /// <summary>The trial as TrialManager judges it now.</summary>
 internal sealed class TrialStatus {
  public bool Valid;
  public bool WasStarted;
  public string Reason = "";
  public DateTime StartedUtc;
  public DateTime ExpiresUtc;
  public int DaysRemaining;
  public int EmailSent;
  public int EmailTests;
  public int SmsSegments;
  public int SmsRemaining { get { return Math.Max(0, TrialManager.SmsLimit - SmsSegments); } }
 }
}
