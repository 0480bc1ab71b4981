namespace MidaRa.Services.Core;

public static class SeerrStyleConstants
{
    public const string RequestableItemType = "Requestable";
}
