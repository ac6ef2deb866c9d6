/*
 * xUnit tests that check LobbySettings validation through TryCreate and TryFromPayload,
 * PlayerLimitInput parsing, and the refusal of DependencySettings.Apply for a non-master client in
 * a room.
 */
using EvreVan.REPO.MultiplayerPlus;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

// The rules the plug-in rests on: what a name, a player limit and a peer's payload may be, and who may apply.
public sealed class RuleTests
{
    /// <summary>
    /// Each row pairs a bad input with a fragment the error text must contain, so the test pins
    /// which rule refused it, not only that it failed.
    /// </summary>
    [Theory]
    [InlineData("", 4, "1–60")]
    [InlineData("   ", 4, "1–60")]
    [InlineData("bell\u0007", 4, "control")]
    [InlineData("a>b", 4, "< >")]
    [InlineData("Crew", 0, "between 1 and 10")]
    [InlineData("Crew", 11, "between 1 and 10")]
    public void Settings_refuse_a_bad_name_or_player_count(string name, int max, string why)
    {
        LobbySettings settings; string error;
        Assert.False(LobbySettings.TryCreate(name, true, max, true, out settings, out error));
        Assert.Contains(why, error);
    }

    [Fact]
    public void Settings_trim_the_name_and_allow_sixty_characters_but_not_sixty_one()
    {
        LobbySettings settings; string error;
        // The padded name is 62 characters, so passing shows that trimming happens before the
        // length check and leaves exactly 60.
        Assert.True(LobbySettings.TryCreate(" " + new string('n', 60) + " ", true, 1, true, out settings, out error));
        Assert.Equal(60, settings.ServerName.Length);
        Assert.False(LobbySettings.TryCreate(new string('n', 61), true, 1, true, out settings, out error));
    }

    [Fact]
    public void Payload_is_taken_only_whole_typed_and_valid()
    {
        LobbySettings settings;
        Assert.True(LobbySettings.TryFromPayload(LobbySettings.Defaults("Crew").ToPayload(), out settings));
        Assert.Equal("Crew", settings.ServerName);
        // Each refused array breaks a valid payload in one way: five elements instead of six, the
        // count sent as a string, or a count of 11.
        Assert.False(LobbySettings.TryFromPayload(new object[] { LobbySettings.WireMarker, LobbySettings.Protocol, "Crew", true, 4 }, out settings));
        Assert.False(LobbySettings.TryFromPayload(new object[] { LobbySettings.WireMarker, LobbySettings.Protocol, "Crew", true, "4", true }, out settings));
        Assert.False(LobbySettings.TryFromPayload(new object[] { LobbySettings.WireMarker, LobbySettings.Protocol, "Crew", true, 11, true }, out settings));
        Assert.False(LobbySettings.TryFromPayload("Crew", out settings));
    }

    /// <summary>
    /// " 7 " passes, so surrounding spaces are allowed, while a fraction, a negative number and
    /// null are refused.
    /// </summary>
    [Theory]
    [InlineData(" 7 ", true)]
    [InlineData("0", false)]
    [InlineData("4.5", false)]
    [InlineData("-3", false)]
    [InlineData(null, false)]
    public void Player_limit_input_takes_a_whole_number_from_one_through_ten(string text, bool valid)
    {
        int max;
        Assert.Equal(valid, PlayerLimitInput.TryParse(text, out max));
    }

    [Fact]
    public void Apply_is_refused_for_a_client_in_a_room()
    {
        // This static state makes the caller a client in a room, and the finally block clears the
        // room so later tests do not run inside it.
        PhotonNetwork.CurrentRoom = new Room(); PhotonNetwork.IsMasterClient = false;
        try { Assert.Throws<System.InvalidOperationException>(() => DependencySettings.Apply(true, 10, true)); }
        finally { PhotonNetwork.CurrentRoom = null; }
    }
}
