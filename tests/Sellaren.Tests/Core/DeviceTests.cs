/*
 * Checks device settings and device behaviour. It round-trips hopper and coin mech settings
 * through their JSON against fitted defaults, and times hopper payouts and coin mech line pulses
 * in cycles. It also checks the segment-display text readback, and a ccTalk note validator's
 * cash-in and saved memory. One DeviceTiming is shared by every JSON write and read, so
 * conversions match in both directions.
 */
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;
using Sellaren.Layout.Devices;
using Xunit;

namespace Sellaren.Tests.Core;

public class DeviceTests
{
    private static readonly DeviceTiming Timing = new(1_000_000, 100);

    [Fact]
    public void FittedSettingsRoundTripThroughTheirJson()
    {
        var hopper = new HopperSettings(100, 400, 50, 1234, 600, 25, 100, HopperBooking.BeamEntry, new StumbleSettings(0.1, 1, 3));
        // The defaults read against carry Capacity 1, so equality proves every value came from the
        // JSON.
        Assert.Equal(hopper, DeviceSettingsJson.ReadHopper(DeviceSettingsJson.WriteHopper(hopper, Timing), hopper with { Capacity = 1 }, Timing));

        // A coin list in the JSON keeps the default fit's line for a code it already had.
        var defaults = new CoinMechSettings(10, 20, 30, 40, 0, 0, 100, [new CoinChannel(10, 10, new PortBit(2, 0x40))]);
        // Code 10 is already in the defaults and keeps their line PortBit(2,0x40). Code 20 is new
        // and gets PortBit(-1,0), meaning no line.
        var json = System.Text.Json.JsonSerializer.SerializeToElement(new { coins = new[] { new { code = 10, pence = 10 }, new { code = 20, pence = 20 } } });
        var read = DeviceSettingsJson.ReadCoinMech(json, defaults, Timing);
        Assert.Equal(new PortBit(2, 0x40), read.Channels[0].Line);
        Assert.Equal(new PortBit(-1, 0), read.Channels[1].Line);
    }

    [Fact]
    public void ACoinChannelSavedWithoutTokenReadsBackWithoutIt()
    {
        var plain = new CoinMechSettings(10, 20, 30, 40, 0, 0, 100, [new CoinChannel(10, 10, new PortBit(2, 0x40))]);
        var tokenDefaults = plain with { Channels = [new CoinChannel(10, 10, new PortBit(2, 0x40), Token: true)] };
        // The defaults say Token, but the saved false still wins when read back.
        Assert.False(DeviceSettingsJson.ReadCoinMech(DeviceSettingsJson.WriteCoinMech(plain, Timing), tokenDefaults, Timing).Channels[0].Token);
    }

    [Fact]
    public void AHopperBooksItsCoinsWhenItsBookingSaysAndRunsDry()
    {
        Hopper Run(HopperBooking booking, long until)
        {
            var hopper = new Hopper(new HopperSettings(100, 10, 2, 10, 10, 5, 1, booking, null));
            hopper.Drive(true, 0);
            hopper.Advance(until);
            return hopper;
        }

        // Coins break the beam at 10 and 20 and clear it at 15 and 25; the float is two coins.
        Assert.Equal(1, Run(HopperBooking.BeamEntry, 12).CoinsPaid);
        Assert.Equal(0, Run(HopperBooking.BeamExit, 12).CoinsPaid);
        Assert.Equal(2, Run(HopperBooking.BeamExit, 100).CoinsPaid);
        Assert.Equal(0, Run(HopperBooking.BeamExit, 100).Contents);
    }

    [Fact]
    public void ACoinMechAssertsItsLineAfterValidationAndReturnsWhatItCannotTake()
    {
        var mech = new CoinMech(new CoinMechSettings(5, 10, 5, 5, 0, 0, 1, [new CoinChannel(20, 20, new PortBit(2, 0x20))]));
        var returned = 0;
        mech.CoinReturned += pence => returned += pence;

        // 50p has no channel and is returned at once. 20p matches the only channel and is
        // accepted.
        Assert.False(mech.Insert(50, 0));
        Assert.True(mech.Insert(20, 0));
        // The line stays low at 9, is asserted at 12 and has dropped again by 25. Only the refused
        // 50p was returned.
        Assert.Equal(0, mech.Lines(2, 9));
        Assert.Equal(0x20, mech.Lines(2, 12));
        Assert.Equal(0, mech.Lines(2, 25));
        Assert.Equal(50, returned);
    }

    /// <summary>
    /// "12." over two digits puts the point with the 2 on digit 1, as the numbered readback shows.
    /// </summary>
    [Fact]
    public void SegmentCodesReadBackAsTheCabinetFontWroteThem()
        => Assert.Equal("0:[1]   1:[2.]", SegmentDisplayText.Numbered(AlphaSevenSegmentFont.Text("12.", 2)));

    [Fact]
    public void AStackedNoteIsCashInAndTheValidatorsMemorySurvives()
    {
        var validator = new CcTalkNoteValidator(new CcTalkNoteValidatorConfiguration());
        var cashIn = 0;
        new CcTalkNoteCashIn(validator).CoinAccepted += pence => cashIn += pence;

        // A £20 note that is stacked reaches the cash-in handler as 2000p.
        Assert.True(validator.InsertNote(CcTalkNoteCashIn.Code(NoteDenomination.Twenty)));
        Assert.Equal(2000, cashIn);

        var saved = CcTalkMemoryStore.Save([validator]);
        validator.RestoreFactoryMemory();
        // A save one byte short is refused. The whole save restores, and its last MemorySize bytes
        // are the validator's memory.
        Assert.False(CcTalkMemoryStore.TryRestore([validator], saved.AsSpan(0, saved.Length - 1)));
        Assert.True(CcTalkMemoryStore.TryRestore([validator], saved));
        Assert.Equal(saved[^CcTalkDevice.MemorySize..], validator.Memory);
    }
}
