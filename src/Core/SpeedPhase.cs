/*
 * Three values naming speed-test stages: ping, download and upload.
 */
namespace WelbeZo.Core
{
    public enum SpeedPhase
    {
        Ping,
        Download,
        Upload,
    }
}
