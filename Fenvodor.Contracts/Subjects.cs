namespace Fenvodor.Contracts;

/// <summary>The NATS subjects of the platform's channels.</summary>
public static class Subjects
{
    /// <summary>Where a pass-through webhook publishes: the channel's fan subject, which no stream captures.</summary>
    public static string ChannelFan(string environmentUid, string projectUid, string channelUid) =>
        $"fenvodor.channel.{environmentUid}.{projectUid}.{channelUid}.fan";

    /// <summary>Where other webhooks publish: the channel's data subject, which the platform's streams capture.</summary>
    public static string ChannelData(string environmentUid, string projectUid, string channelUid) =>
        $"fenvodor.channel.{environmentUid}.{projectUid}.{channelUid}.data";
}
