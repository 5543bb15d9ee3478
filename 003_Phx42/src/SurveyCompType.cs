/*
 * Survey modes with fixed numbers: normal, fifteen-second and ten-second.
 */
namespace Phx42
{
    public enum SurveyCompType
    {
        Normal = 0,
        FifteenSec = 1,
        TenSec = 2
    }
}
