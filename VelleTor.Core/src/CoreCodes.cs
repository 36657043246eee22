namespace VelleTor.Core;

/// <summary>
/// Diagnostic-code catalogue for the core library.
/// </summary>
public static class CoreCodes
{
    /// <summary>
    /// Module prefix.
    /// </summary>
    public const string Prefix = "CORE";

    // Job outcomes.
    public const string Completed = "CORE-0001";

    // Configuration and hosting errors (1xxx).
    public const string ConfigNotFound = "CORE-1001";
    /// <summary>
    /// The 1xxx codes are configuration, hosting and job-control errors.
    /// </summary>
    public const string ConfigInvalid = "CORE-1002";
    public const string ConfigSchemaTooNew = "CORE-1003";
    public const string SecretStoreUnreadable = "CORE-1004";
    public const string SecretMissing = "CORE-1005";
    /// <summary>
    /// Interrupted is the service stopping; cancelled by request is CORE-1012.
    /// </summary>
    public const string JobInterrupted = "CORE-1006";
    public const string JobCancelled = "CORE-1007";
    public const string UnexpectedError = "CORE-1008";
    /// <summary>
    /// A module section failed validation when the orchestrator read it.
    /// </summary>
    public const string ModuleConfigInvalid = "CORE-1009";
    /// <summary>
    /// A request named a job that is not registered.
    /// </summary>
    public const string UnknownJob = "CORE-1010";
    /// <summary>
    /// The named job is already running.
    /// </summary>
    public const string JobAlreadyRunning = "CORE-1011";
    /// <summary>
    /// Cancellation arrived from a request, not the service stopping.
    /// </summary>
    public const string JobCancelledByUser = "CORE-1012";
    /// <summary>
    /// Cancel was requested but nothing was running.
    /// </summary>
    public const string NothingToCancel = "CORE-1013";

    /// <summary>
    /// Error notification: failure subject line.
    /// </summary>
    public const string EmailFailureSubject = "CORE-2001";
    /// <summary>
    /// Daily summary subject line; detail: status word.
    /// </summary>
    public const string EmailSummarySubject = "CORE-2002";
    /// <summary>
    /// Test message subject line; detail: the configuration label.
    /// </summary>
    public const string EmailTestSubject = "CORE-2003";
    /// <summary>
    /// Test message body.
    /// </summary>
    public const string EmailTestBody = "CORE-2004";
    /// <summary>
    /// Summary line listing the outcome counts.
    /// </summary>
    public const string EmailTotals = "CORE-2005";
    /// <summary>
    /// What the digest is and how to turn it off.
    /// </summary>
    public const string EmailFooter = "CORE-2006";
    /// <summary>
    /// The message saying the service started, looked, and ran nothing.
    /// </summary>
    public const string EmailNothingRan = "CORE-2007";
    /// <summary>
    /// The mail itself could not be sent. Detail: the technical error.
    /// </summary>
    public const string EmailSendFailed = "CORE-2009";
    /// <summary>
    /// Overall result words.
    /// </summary>
    public const string StatusSuccess = "CORE-2101";
    /// <summary>
    /// Overall result words.
    /// </summary>
    public const string StatusWarning = "CORE-2102";
    /// <summary>
    /// Overall result words.
    /// </summary>
    public const string StatusFailed = "CORE-2103";
    /// <summary>
    /// StatusCancelled and StatusInterrupted are the result words for the matching JobStatus
    /// values.
    /// </summary>
    public const string StatusCancelled = "CORE-2104";
    public const string StatusInterrupted = "CORE-2105";

    /// <summary>
    /// Notifications are on but no server is named.
    /// </summary>
    public const string SmtpHostMissing = "CORE-3001";
    /// <summary>
    /// The configured port is not a usable number.
    /// </summary>
    public const string SmtpPortInvalid = "CORE-3002";
    /// <summary>
    /// An address is not a valid email address. Detail: the address.
    /// </summary>
    public const string EmailAddressInvalid = "CORE-3003";
    /// <summary>
    /// Notifications are on but nobody is addressed.
    /// </summary>
    public const string RecipientsMissing = "CORE-3004";
    /// <summary>
    /// The configured time of day is not usable.
    /// </summary>
    public const string TimeOfDayInvalid = "CORE-3005";

    /// <summary>
    /// Start line when the scheduler timer fired. Detail: the instant
    /// that was missed; empty when there was no catch-up.
    /// </summary>
    public const string StartedByScheduler = "CORE-4001";
    /// <summary>
    /// Start line for an on-demand run (the command line). Detail: the
    /// caller, when the caller could be named.
    /// </summary>
    public const string StartedByUser = "CORE-4002";
    /// <summary>
    /// An on-demand run whose caller could not be named; stands in for
    /// the caller detail.
    /// </summary>
    public const string StartedByUnknownUser = "CORE-4003";
    /// <summary>
    /// The agent version and plan, shown alongside the start lines.
    /// </summary>
    public const string AgentVersionPlan = "CORE-4004";

    /// <summary>
    /// Closing run line, one per outcome, since it sets the reaction.
    /// </summary>
    public const string FinishedSuccess = "CORE-4010";
    /// <summary>
    /// One closing code per JobStatus outcome, so each outcome gets its own reaction.
    /// </summary>
    public const string FinishedWarning = "CORE-4011";
    public const string FinishedFailed = "CORE-4012";
    public const string FinishedCancelled = "CORE-4013";
    public const string FinishedInterrupted = "CORE-4014";
    /// <summary>
    /// The exception with its stack trace, kept out of the JSON result
    /// because the text is for people.
    /// </summary>
    public const string TechnicalDetail = "CORE-4020";

    /// <summary>
    /// The plan words.
    /// </summary>
    public const string PlanFree = "CORE-4101";
    /// <summary>
    /// The plan words, matching the PlanType values in the same order.
    /// </summary>
    public const string PlanBackup = "CORE-4102";
    public const string PlanAnalysis = "CORE-4103";
    public const string PlanBundle = "CORE-4104";
}
