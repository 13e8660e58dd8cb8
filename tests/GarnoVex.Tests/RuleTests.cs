/*
 * Tests that pin the behaviour of Conv (rule application, UID parsing and rule detection), Rule
 * save and load, Hex text, the ProtoZK and ProtoWL frames, and KeyMap. Each test builds its own
 * inputs and reads only the shared Uid, so the tests can run in any order.
 */
using System;
using System.Collections.Generic;
using GarnoVex;
using Xunit;

// The rules the converter, the reader pages and the driver rest on.
public class RuleTests
{
    /// <summary>
    /// A seven-byte UID that the tests only read; the report buffers that get changed are local to
    /// their tests.
    /// </summary>
    static readonly byte[] Uid = { 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 };

    [Fact]
    public void ApplyReversesPadsAndFillsDigits()
    {
        // A default Rule gives a zero-padded 19-digit string, while Digits = 0 in the next case
        // leaves the number unpadded.
        Assert.Equal("0001303689068602870", Conv.Apply(new Rule(), Uid));
        Assert.Equal("69495546249912580", Conv.Apply(new Rule { InputReverse = true, Digits = 0 }, Uid));
        // PadPos 1 puts PadVal in front of the UID bytes, so the result must equal the number read
        // from that eight-byte sequence.
        Assert.Equal(Conv.FromBytes(new byte[] { 0x12, 0x04, 0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6 }).ToString(), Conv.Apply(new Rule { PadPos = 1, PadVal = 0x12, Digits = 0 }, Uid));
        Assert.Equal("0000333744401562334975", Conv.Apply(new Rule { PadPos = 2, PadVal = 0xFF, Digits = 22 }, Uid));
    }

    [Fact]
    public void ParseUidTakesFourteenDigitsOrSixteenAfterCascade()
    {
        string err;
        Assert.Equal(Uid, Conv.ParseUid("04 a1 B2 C3 D4 E5 F6", out err));
        // Sixteen digits are accepted only when the first byte is 88; that byte is dropped,
        // leaving the same seven bytes.
        Assert.Equal(Uid, Conv.ParseUid("8804A1B2C3D4E5F6", out err));
        Assert.Null(Conv.ParseUid("1104A1B2C3D4E5F6", out err));
        Assert.Contains("16", err);
        // The error text must name the bad character.
        Assert.Null(Conv.ParseUid("04A1B2C3D4E5FZ", out err));
        Assert.Contains("Z", err);
        Assert.Null(Conv.ParseUid("", out err));
    }

    [Fact]
    public void DetectFindsEveryFittingRuleOrNone()
    {
        Rule want = new Rule { InputReverse = true, PadPos = 1, PadVal = 0x07 };
        List<KeyValuePair<byte[], string>> pairs = new List<KeyValuePair<byte[], string>>();
        foreach (string s in new[] { "04A1B2C3D4E5F6", "0411223344556F", "04000000000001" })
        {
            string err; byte[] u = Conv.ParseUid(s, out err);
            pairs.Add(new KeyValuePair<byte[], string>(u, Conv.Apply(want, u)));
        }
        // The three UIDs differ enough that only the rule which made the strings fits all of them.
        List<Rule> found = Conv.Detect(pairs);
        Assert.Single(found);
        // Comparing the saved forms checks every saved field at once.
        Assert.Equal(want.Save(), found[0].Save());
        // One pair that no rule fits leaves nothing.
        pairs.Add(new KeyValuePair<byte[], string>(Uid, "1234567890123456789"));
        Assert.Empty(Conv.Detect(pairs));
    }

    [Fact]
    public void RuleSavesAndLoadsBack()
    {
        Rule r = Rule.Load(new Rule { InputReverse = true, PadPos = 1, PadVal = 0xAB, Digits = 0 }.Save());
        Assert.True(r.InputReverse);
        Assert.Equal(1, r.PadPos);
        Assert.Equal(0xAB, r.PadVal);
        Assert.Equal(0, r.Digits);
    }

    [Fact]
    public void HexWritesSpacedAndRejectsBadText()
    {
        Assert.Equal("A1 B2 C3", Hex.Of(Uid, 1, 3));
        Assert.Equal(new byte[] { 0x0C, 0xFF }, Hex.Parse(" 0c ff "));
        Assert.Empty(Hex.Parse(""));
        Assert.Throws<FormatException>(() => Hex.Parse("0C F"));
        Assert.Throws<FormatException>(() => Hex.Parse("GG"));
    }

    [Fact]
    public void ZkFramesCarryLengthAndChecksum()
    {
        // The checksum is the XOR of the length bytes and the payload: 00^02^09^01 = 0A.
        Assert.Equal(new byte[] { 0x02, 0x00, 0x02, 0x09, 0x01, 0x0A, 0x03 }, ProtoZK.Frame(0, 0x09, new byte[] { 1 }));
        // A report: ID 00, noise, then 02 00 03 STATUS 00 DATA 01 02 BCC 03 and padding.
        byte[] rep = { 0x00, 0x02, 0x05, 0x02, 0x00, 0x03, 0x00, 0x01, 0x02, 0x00, 0x03, 0x00, 0x00 };
        // Parse skips leading bytes up to 02 and returns the status plus data; here 00^03^00^01^02
        // = 00 matches BCC.
        Assert.Equal(new byte[] { 0x00, 0x01, 0x02 }, ProtoZK.Parse(rep));
        rep[8] = 0x07;
        Assert.Null(ProtoZK.Parse(rep));
        // The length says three bytes but the buffer ends first.
        Assert.Null(ProtoZK.Parse(new byte[] { 0x00, 0x02, 0x00, 0x03, 0x00 }));
        Assert.Null(ProtoZK.Parse(new byte[64]));
    }

    [Fact]
    public void WlFramesCarryLengthAndChecksum()
    {
        // BCC is the XOR of LEN, ID and data: 02^00^83 = 81.
        Assert.Equal(new byte[] { 0xAA, 0xBB, 0x02, 0x00, 0x83, 0x81 }, ProtoWL.Frame(0, new byte[] { 0x83 }));
        // AA BB LEN ID STATUS CMD DATA BCC, padded.
        byte[] rep = { 0x00, 0xAA, 0xBB, 0x04, 0x00, 0x00, 0x83, 0x01, 0x86, 0x00, 0x00 };
        // 04^00^00^83^01 = 86, so the frame passes and STATUS, CMD and DATA come back.
        Assert.Equal(new byte[] { 0x00, 0x83, 0x01 }, ProtoWL.Parse(rep));
        rep[7] = 0x02;
        Assert.Null(ProtoWL.Parse(rep));
        Assert.Null(ProtoWL.Parse(new byte[] { 0xAA, 0xBB, 0x04, 0x00 }));
    }

    [Fact]
    public void KeyMapGivesTheUsCharacterOfTheKey()
    {
        Assert.Equal('1', KeyMap.Physical(0x02, false));
        Assert.Equal('!', KeyMap.Physical(0x02, true));
        Assert.Equal('a', KeyMap.Physical(0x1E, false));
        Assert.Equal(';', KeyMap.Physical(0x27, false));
        Assert.Equal('?', KeyMap.Physical(0x35, true));
        // Codes with no printable character, and 0x80, give '\0'.
        Assert.Equal('\0', KeyMap.Physical(0x1C, false));
        Assert.Equal('\0', KeyMap.Physical(0x2A, false));
        Assert.Equal('\0', KeyMap.Physical(0x80, false));
    }
}
