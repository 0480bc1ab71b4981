/*
 * Gives the user-recommendation virtual section type the shorter constant name Recommendations
 * within this namespace.
 */
namespace MidaRa.Services.License;

public static class VirtualRowTypes
{
    public const MidaRa.Models.VirtualSectionType Recommendations = MidaRa.Models.VirtualSectionType.UserRecommendation;
}
