namespace Sellaren.Layout.Linked;

/// <summary>
/// The Linked-games operations: one layout file spanning several machines (a
/// 2-9 station Dover, a 2-4 station Starpoint).
///
/// Two kinds of co-ops: an <i>adjacent</i> one places each station's panel at a
/// page of its own (the Cricket 4-station, which reuses one movie at a page
/// offset); a <i>spanning</i> one runs each station's programs on its own slice
/// of a wider panel - the Dover, whose cabinets are stacked landscape screens
/// joined into one portrait panel, so a station claims a range of ROWS, not
/// pages. The membership methods behind this interface dispatch into a
/// translation, so a game template holds no co-op arithmetic.
/// </summary>
public interface ILinkedLayouts
{
    /// <summary>
    /// The board this translation answers for. Game templates hold no co-op arithmetic, so anything
    /// board-specific belongs behind this interface rather than in them.
    /// </summary>
    string BoardKey { get; }

    /// <summary>
    /// Station counts are taken the way Compose's stations argument is, with the master included as
    /// station 0. The summary gives a Dover 2-9 and a Starpoint 2-4.
    /// </summary>
    int MinStations { get; }
    int MaxStations { get; }

    /// <summary>
    /// Bears on IsLinked's rule that a master is the first file or absent altogether, never placed
    /// elsewhere among the files.
    /// </summary>
    bool AllowsNoMaster { get; }

    /// <summary>
    /// Whether the layout is truly LINKED - it carries linked files, and enough of
    /// them to run. A cabinet mislabelled by a <c>-dxupright_wl_4stn</c> filename,
    /// or a torso layout that only happens to carry a <c>l*_dxlink_4stn.mlProject</c>
    /// record for its brother, is a single player, so a Linked badge must not claim
    /// it - and the torso, once it is also an upright, simply plays as one.
    ///
    /// A linked layout's own image forms the bezels and floor row for its stations
    /// (the Dover's panel IS its independent playfield - the round starts there, not
    /// in a nonexistent master), so the master is the first file or not at all.
    /// </summary>
    bool IsLinked(LayoutBundle bundle);

    /// <summary>
    /// The stations of a linked layout DERIVED from its files, headed by <c>stations[0]</c>
    /// as the host. MFME guesses - it ships no co-op layout wiring - so a consumer that
    /// had to SELECT (hide the host, supply its form, launch them together) re-derived
    /// this list from the manifest and frame offsets, and no check of the seats
    /// authenticated it. This is that derivation, done once and allowed to be wrong: a
    /// translation which cannot tell a station returns FEWER seats than the layout
    /// physically carries, never a guessed layout printed in place of the real one.
    ///
    /// The offsets are frame PARITY, not MFME's: artwork sits one frame below its own
    /// programs, so a two-station Cricket's station 1 lives in frames 0-3 while its
    /// playfield is the 4-11 inside station 0 (MFMEinfo.txt agrees: <c>button_frame_offset = 0</c>).
    /// Mixing the two frames rendered a starred wrapper for an image aimed at another seat.
    ///
    /// A spanning co-op's own programs never touch the monitor (the Dover's masters are one
    /// solid null that no ACTION reaches), so they are the STATION and stay uncovered.
    /// </summary>
    IReadOnlyList<LinkedSeat> Seats(LayoutBundle bundle);

    /// <summary>
    /// Whether this translation accepts <paramref name="bundle"/> as the SOURCE
    /// of a station. A station is a normal non-linked layout, so this is
    /// whatever <c>ClassifyLayout(path) == Standard</c> already said - but a
    /// translation that wants to refuse (a device wrapper, a geometry it has
    /// not been built against) refuses here, with <c>null</c> meaning "fine".
    /// </summary>
    string? ValidateSource(LayoutBundle bundle);

    /// <summary>
    /// The verdict on one candidate station against the loaded master, arrived at
    /// the way MFME arrives at it: by two layouts composing, not by a readiness
    /// test. <c>Refused</c> is the geometry MFME verified composes to nothing, and
    /// <c>AllowedWithWarning</c> is the composing one it knows for MFME's own slip -
    /// a never-updated paddle wheel using <c>freeze_movie</c> instead of
    /// <c>freeze_movie_emu_inputs_and_sounds</c>, which leaves the other station's
    /// games unplayable. The reason rides on the result.
    /// </summary>
    LinkedPairCheck CheckPair(LayoutBundle master, LayoutBundle station);

    /// <summary>
    /// Suggests stations for the loaded master: every compatible sibling in
    /// the same folder, ordered by their <c>-stn_N</c> suffix, the smallest
    /// count that covers them, master as station 0. Canonical MFME masters
    /// carry 2-4; extension is a configuration the user states explicitly.
    /// </summary>
    LinkedSeating SuggestSeating(LayoutBundle master, string masterPath);

    /// <summary>
    /// Builds one model of the linked file from the loaded master plus a
    /// station: the master's <c>assets/</c> and wrapper, every station's
    /// programs mapped to its seat's frame offset verbatim, the dashboard
    /// joined in with scoreboard only before station 0, and the manifest.
    /// Nothing is invented and nothing is resized - MFME's proven 2-4
    /// station routings carry the extended counts unchanged. <paramref name="stations"/>
    /// is the TOTAL count including the master.
    /// </summary>
    LayoutBundle Compose(LayoutBundle master, LayoutBundle station, int stations);

    /// <summary>
    /// Whether one more station may be added. A layout whose test mode cannot
    /// RUN its own board (a torso) must say no HERE - 'not yet' is not a
    /// verdict it owns.
    /// </summary>
    bool CanAddStation(LayoutBundle bundle);

    /// <summary>
    /// Counterpart of CanAddStation. A refusal is this translation's own verdict and is given here,
    /// not left for RemoveStation to meet.
    /// </summary>
    bool CanRemoveStation(LayoutBundle bundle);

    /// <summary>
    /// The composed bundle with one more station seat. The new station links to
    /// the NEXT seat's header the way the reference 4-station Dover does
    /// station 2 → station 3; that last station is the one that links the
    /// scoreboard. Rejects any selected sequence position that is not
    /// byte-equal to its source: supplying a stream-looking file is not proof
    /// that those bytes reuse the station.
    /// </summary>
    LayoutBundle AddStation(LayoutBundle bundle);

    /// <summary>
    /// seat counts from the host at 1, as in Seats. Consult CanRemoveStation
    /// first, as AddStation is preceded by CanAddStation.
    /// </summary>
    LayoutBundle RemoveStation(LayoutBundle bundle, int seat);

    /// <summary>
    /// A fresh editable bundle over the SAME sealed station files with no
    /// station roots restored. Bytes the station really owned stay owned; a
    /// normal file written into the old seat folder remains an ordinary
    /// shared source and is not adopted.
    /// </summary>
    LayoutBundle CloneForSaveAs(LayoutBundle bundle);
}

/// <summary>How a composed pair is to be treated, after the fact.</summary>
public enum LinkedPairVerdict
{
    /// <summary>MFME's own verdict is pass.</summary>
    Allowed,
    /// <summary>
    /// MFME's verdict is fail, and the failure is its own: both readiness
    /// tests pass on the prefixed composition and the strict one fails on
    /// a lone <c>movie_attract_frames_counter</c> - the one routine MFME's
    /// generator gave the bare input payload instead of the full snapshot.
    /// Verified to compose to the genuine composition byte for byte, so
    /// the readiness test, not the layout, is what refuses. The flag is
    /// ours and is for the player's benefit, so leaving the station seat
    /// warns rather than refuses.
    /// </summary>
    AllowedWithWarning,
    /// <summary>
    /// A genuine failure, identical both with and without link prefixes:
    /// the composition cannot run.
    /// </summary>
    Refused,
}
