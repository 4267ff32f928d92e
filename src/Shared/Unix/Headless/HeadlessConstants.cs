/*
 * String keys in environment-variable form for a headless setup's profile URL, username, password,
 * device id, log level and log timestamps.
 */
namespace Shared.Unix.Headless;

public static class HeadlessConstants
{
    public const string EvsatixUrl = "EVSATIX_PROFILE_URL";
    public const string EvsatixUsername = "EVSATIX_USERNAME";
    public const string EvsatixPassword = "EVSATIX_PASSWORD";
    public const string EvsatixDeviceId = "EVSATIX_DEVICE_ID";
    public const string LogLevel = "EVSATIX_LOGLEVEL";
    public const string LogTimestamps = "EVSATIX_LOG_TIMESTAMPS";
}
