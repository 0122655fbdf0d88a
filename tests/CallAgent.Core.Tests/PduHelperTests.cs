/*
 * Segment counts are checked at the GSM alphabet limits, and PDU encoding and decoding are checked
 * against widely published example strings.
 */
using CallAgent.Core.Sim800L;

namespace CallAgent.Core.Tests;

public class PduHelperTests
{
    [Fact]
    public void SegmentCount_FollowsTheAlphabetLimits_AndThrowsPastTheConcatenationLimit()
    {
        // 160 GSM 7-bit characters fit in one segment, while 161 need two.
        Assert.Equal(1, PduHelper.GetSegmentCount(new string('a', 160)));
        Assert.Equal(2, PduHelper.GetSegmentCount(new string('a', 161)));
        // Extension-table characters take two septets each.
        Assert.Equal(2, PduHelper.GetSegmentCount(new string('€', 81)));
        // Persian letters lie outside the GSM alphabet, so a single segment holds 70 of them and
        // 71 need two.
        Assert.Equal(1, PduHelper.GetSegmentCount(new string('س', 70)));
        Assert.Equal(2, PduHelper.GetSegmentCount(new string('س', 71)));
        // 153 × 255 = 39015 characters fill 255 concatenated parts of 153 each, and one more
        // character throws.
        Assert.Equal(255, PduHelper.GetSegmentCount(new string('a', 153 * 255)));
        Assert.ThrowsAny<ArgumentException>(() => PduHelper.GetSegmentCount(new string('a', 153 * 255 + 1)));
    }

    [Fact]
    public void Pdus_MatchTheCommonlyPublishedExamples()
    {
        // SMS-SUBMIT of "hellohello" to +46708251358 (default SMSC, no validity period).
        Assert.Equal(new[] { "0001000B916407281553F800000AE8329BFD4697D9EC37" }, PduHelper.CreateSubmitPdus("+46708251358", "hellohello"));

        // SMS-DELIVER: SMSC +27381000015, sender 27838890001.
        var (sender, text, time) = PduHelper.DecodeDeliver("07917283010010F5040BC87238880900F10000993092516195800AE8329BFD4697D9EC37");

        Assert.Equal("27838890001", sender);
        Assert.Equal("hellohello", text);
        Assert.Equal(new DateTime(1999, 3, 29, 15, 16, 59), time);
    }
}
