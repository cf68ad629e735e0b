/*
 * Defines the fixed vocabularies the models use for service branches, consists, cycle labels,
 * times of day, direction, division, line, service kind, terminals and car types. Most members
 * carry a DescriptionAttribute with display text that differs from the member name. Reading that
 * text needs reflection over the field, because Enum.ToString returns only the member name.
 * Several enums start at -1 or 1 instead of 0, so their default values and integer casts need
 * care.
 */
using System.ComponentModel;

namespace GalriRo.Models
{
    /// <summary>
    /// Branch labels, each with a display description. Because Null is pinned to -1, the first real
    /// member gets 0 and every later member counts up by one from there.
    /// </summary>
    public enum BranchType
    {
        /// <summary>
        /// Stands for "no branch". default(BranchType) is 0, which is _242_St, not Null, so an
        /// unset field does not read as Null unless it is given this value explicitly.
        /// </summary>
        [Description("N/A")]
        Null = -1,

        /// <summary>
        /// The leading underscore is needed because a C# identifier cannot begin with a digit. The
        /// spaced text lives only in the description.
        /// </summary>
        [Description("242 St")]
        _242_St,

        [Description("Broadway Local")]
        Broadway_Local,

        [Description("Bronx Local")]
        Bronx_Local,

        [Description("Bronx Express")]
        Bronx_Express,

        [Description("7 Av Local")]
        _7_Av_Local,

        [Description("7 Av Express")]
        _7_Av_Express,

        /// <summary>
        /// _7_Av_Exp and _7_Av_Express are separate members whose descriptions differ only by
        /// abbreviation, so text matched against descriptions maps each spelling to its own member.
        /// </summary>
        [Description("7 Av Exp")]
        _7_Av_Exp,

        [Description("via 7 Av Local")]
        via_7_Av_Local,

        [Description("via 7 Av Express")]
        via_7_Av_Express,

        [Description("Lexington Av Express")]
        Lexington_Av_Express,

        [Description("Lexington Av Local")]
        Lexington_Av_Local,

        [Description("via Lex Av Express")]
        via_Lex_Av_Express,

        [Description("via Lex Av Local")]
        via_Lex_Av_Local,

        [Description("via Bowling Green")]
        via_Bowling_Green,

        [Description("Flushing Local")]
        Flushing_Local,

        [Description("Flushing Express")]
        Flushing_Express,

        [Description("Eastern Pkwy Express")]
        Eastern_Pkwy_Express,

        [Description("Eastern Pkwy Local")]
        Eastern_Pkwy_Local,

        /// <summary>
        /// Eastern_Pkwy_Lcl sits beside Eastern_Pkwy_Local as a second spelling with its own
        /// integer value (18 versus 17, counting from _242_St = 0).
        /// </summary>
        [Description("Eastern Pkwy Lcl")]
        Eastern_Pkwy_Lcl,

        [Description("Express")]
        Express,

        [Description("Local")]
        Local,

        [Description("Shuttle")]
        Shuttle,

        [Description("Last Stop")]
        Last_Stop,

        [Description("Skip Stop")]
        SkipStop,

        [Description("via Pelham Local")]
        viaPelhamLocal,
    }

    /// <summary>
    /// Consist labels with no explicit values, so _239_St is 0 and also the default. The set mixes
    /// several kinds of label in one enum: places, car models with car counts, time-of-day labels
    /// and plain Local/Express.
    /// </summary>
    public enum ConsistType
    {
        [Description("239 St")]
        _239_St,

        [Description("Jerome")]
        Jerome,

        [Description("Westchester")]
        Westchester,

        [Description("Corona")]
        Corona,

        [Description("240 St")]
        _240_St,

        [Description("Lenox")]
        Lenox,

        [Description("207 St")]
        _207_St,

        /// <summary>
        /// The member name is shorter than its description, so ToString and the description give
        /// different text for this value.
        /// </summary>
        [Description("East New York")]
        ENY,

        [Description("Coney Island")]
        Coney_Island,

        [Description("Pitkin")]
        Pitkin,

        [Description("Mid Consist")]
        MidConsist,

        [Description("Canarsie")]
        Canarsie,

        [Description("R142 LI1")]
        R142_LI1,

        [Description("R142 LI2")]
        R142_LI2,

        [Description("R32 5-Car")]
        R32_5,

        [Description("R40 10-Car")]
        R40_10,

        [Description("R42 10-Car")]
        R42_10,

        [Description("R44 8-Car")]
        R44_8,

        [Description("R62A 8-Car")]
        R62A_8,

        [Description("R68 10-Car")]
        R68_10,

        [Description("R68A 8-Car")]
        R68A_8,

        [Description("R188")]
        R188,

        [Description("Peak")]
        Peak,

        [Description("Off Peak")]
        OffPeak,

        [Description("Overnight Peak")]
        Overnight_Peak,

        [Description("B")]
        B,

        /// <summary>
        /// These two are lowercase, and their descriptions are capitalised. Code that parses the
        /// description text with Enum.Parse without ignoring case would not find them.
        /// </summary>
        [Description("Local")]
        local,

        [Description("Express")]
        express,
    }

    /// <summary>
    /// Cycle labels, mostly uppercase. Several members share the same words but differ in
    /// abbreviation or letter case, and each one gets its own integer.
    /// </summary>
    public enum CyclesType
    {
        /// <summary>
        /// None has no DescriptionAttribute, so a reflection lookup for its description finds
        /// nothing. It is -1, so BROADWAYLOCAL is 0 and is what default(CyclesType) yields.
        /// </summary>
        None = -1,

        [Description("BROADWAY LOCAL")]
        BROADWAYLOCAL,

        [Description("BROADWAY LCL")]
        BROADWAYLCL,

        [Description("SKIP-STOP")]
        SKIPSTOP,

        [Description("BARCLAYS CENTER")]
        BARCLAYSCENTER,

        [Description("7 AV EXPRESS")]
        _7AVEXPRESS,

        [Description("7 AV EXP")]
        _7AVEXP,

        [Description("7 AV LOCAL")]
        _7AVLOCAL,

        [Description("7 AV LCL")]
        _7AVLCL,

        [Description("7 AV LCL/BWAY EXP")]
        _7AVLCL_BWAYEXP,

        [Description("BWAY EXP/7 AV LCL")]
        BWAYEXP_7AVLCL,

        [Description("BWAY-7 AV EXPRESS")]
        BWAY_7AVEXPRESS,

        [Description("7 Av Express")]
        _7AvExpress,

        [Description("SHUTTLE")]
        SHUTTLE,

        [Description("BRONX LOCAL")]
        BRONXLOCAL,

        [Description("BRONX LCL")]
        BRONXLCL,

        [Description("Bronx Local")]
        BronxLocal,

        [Description("BRONX EXPRESS")]
        BRONXEXPRESS,

        [Description("BRONX EXP")]
        BRONXEXP,

        [Description("BRONX-7 AV EXP")]
        BRONX_7AVEXP,

        [Description("LOCAL")]
        LOCAL,

        [Description("via LCL")]
        viaLCL,

        [Description("EASTERN PKWY LOCAL")]
        EASTERNPKWYLOCAL,

        [Description("EASTERN PKWY LOC")]
        EASTERNPKWYLOC,

        [Description("EASTERN PKWY LCL")]
        EASTERNPKWYLCL,

        [Description("LEXINGTON AV EXP")]
        LEXINGTONAVEXP,

        [Description("LEXINGTON AV LOCAL")]
        LEXINGTONAVLOCAL,

        [Description("LEXINGTON AV LCL")]
        LEXINGTONAVLCL,

        [Description("GRAND CONCOURSE")]
        GRANDCONCOURSE,

        [Description("via LEX AV EXP")]
        viaLEXAVEXP,

        [Description("via LEXINGTON AV EXP")]
        viaLEXINGTONAVEXP,

        [Description("via LEXINGTON AV LCL")]
        viaLEXINGTONAVLCL,

        [Description("via BOWLING GREEN")]
        viaBOWLINGGREEN,

        [Description("via WALL ST")]
        viaWALLST,

        [Description("via PELHAM LINE")]
        viaPELHAMLINE,

        [Description("via PELHAM LOCAL")]
        viaPELHAMLOCAL,

        [Description("via PELHAM LOC")]
        viaPELHAMLOC,

        /// <summary>
        /// VIAPELHAMLOCAL and viaPELHAMLOCAL have descriptions that differ only in case. A lookup
        /// that ignores case cannot tell them apart and would return whichever it meets first.
        /// </summary>
        [Description("VIA PELHAM LOCAL")]
        VIAPELHAMLOCAL,

        [Description("via E 180 ST-BRONX")]
        viaE_180_ST_BRONX,

        [Description("242 St")]
        _242_St,

        [Description("JEROME AV EXPRESS")]
        JEROMEAVEXPRESS,

        [Description("JEROME AV EXP")]
        JEROMEAVEXP,

        [Description("BROOKLYN EXPRESS")]
        BROOKLYNEXPRESS,

        [Description("JEROME AV LOCAL")]
        JEROMEAVLOCAL,

        [Description("JEROME AV LOC")]
        JEROMEAVLOC,

        [Description("VIA LCL")]
        VIALCL,

        [Description("LEXINGTON AV LOC")]
        LEXINGTONAVLOC,

        [Description("via 7 AV EXP")]
        via7AVEXP,

        [Description("VIA 7 AV EXP")]
        VIA7AVEXP,

        [Description("VIA 7 AV EXPRESS")]
        VIA7AVEXPRESS,

        [Description("via 7 AV LOCAL")]
        via7AVLOCAL,

        [Description("via 7 AV LCL")]
        via7AVLCL,

        [Description("via JEROME AV")]
        viaJEROMEAV,

        [Description("EASTERN PKWY EXP")]
        EASTERNPKWYEXP,

        [Description("BRONX-LEX AV EXP")]
        BRONX_LEXAVEXP,

        [Description("BRONX-LEX AV LCL")]
        BRONX_LEXAVLCL,

        [Description("BRONX-LEX AV LOCAL")]
        BRONX_LEXAVLOCAL,

        [Description("PELHAM LCL")]
        PELHAMLCL,

        [Description("PELHAM EXP")]
        PELHAMEXP,

        [Description("FLUSHING LCL")]
        FLUSHINGLCL,

        [Description("FLUSHING EXPRESS")]
        FLUSHINGEXPRESS,

        [Description("FLUSHING EXP")]
        FLUSHINGEXP,

        /// <summary>
        /// The three SKIPS members encode lists of station numbers in their names. Their
        /// descriptions use different punctuation, some with "ST" and commas, one with bare
        /// numbers.
        /// </summary>
        [Description("SKIPS 82 ST,111 ST")]
        SKIPS_82_111,

        [Description("SKIPS 52,69,82,111")]
        SKIPS_52_69_82_111,

        [Description("SKIPS 52 ST,69 ST")]
        SKIPS_52_69,

        [Description("EXP MAIN ST-74 ST")]
        EXPMAINST_74ST,

        [Description("EXP MAIN ST-46 ST")]
        EXPMAINST_46ST,

        [Description("SUPER-EXPRESS")]
        SUPER_EXPRESS,

        [Description("LAST STOP")]
        LASTSTOP,

        [Description("NOT IN SERVICE")]
        NOTINSERVICE
    }

    /// <summary>
    /// Time-of-day and day labels starting at AllTimes = 0, which is also the default. The values
    /// overlap in meaning (Weekday and RushHour, for example), so nothing here forces them to be
    /// mutually exclusive.
    /// </summary>
    public enum DayType
    {
        [Description("All Times")]
        AllTimes,

        [Description("Weekday")]
        Weekday,

        [Description("Midday")]
        Midday,

        [Description("Evening")]
        Evening,

        [Description("Rush Hour")]
        RushHour,

        [Description("Late Night")]
        LateNight,

        [Description("Weekend")]
        Weekend,

        [Description("A.M")]
        AM,

        [Description("P.M")]
        PM,
    }

    /// <summary>
    /// Two directions, SB = 0 and NB = 1. The descriptions are the single letters S and N, which
    /// also appear as descriptions in LineType.
    /// </summary>
    public enum DirectionType
    {
        [Description("S")]
        SB,//SouthBound

        [Description("N")]
        NB,//NorthBound
    }

    /// <summary>
    /// Two divisions, A = 0 and B = 1. Their descriptions append the word Division to the letter.
    /// </summary>
    public enum DivisionType
    {
        [Description("A Division")]
        A,

        [Description("B Division")]
        B,
    }

    /// <summary>
    /// Line identifiers numbered from 1, so the numeric members match their descriptions: One = 1
    /// through Seven = 7. default(LineType) is 0, which has no named member, and Enum.IsDefined
    /// returns false for it.
    /// </summary>
    public enum LineType
    {
        /// <summary>
        /// Pinning One to 1 makes (int)LineType.Four equal 4. Removing it would shift every
        /// numbered line down by one.
        /// </summary>
        [Description("1")]
        One = 1,

        [Description("2")]
        Two,

        [Description("3")]
        Three,

        [Description("4")]
        Four,

        [Description("5")]
        Five,

        [Description("6")]
        Six,

        [Description("7")]
        Seven,

        /// <summary>
        /// Counting on from Seven = 7, A is 8, B is 9, and so on. The letters carry no link between
        /// their integer value and their text.
        /// </summary>
        [Description("A")]
        A,

        [Description("B")]
        B,

        [Description("C")]
        C,

        [Description("D")]
        D,

        [Description("E")]
        E,

        [Description("F")]
        F,

        [Description("G")]
        G,

        [Description("J")]
        J,

        [Description("L")]
        L,

        [Description("M")]
        M,

        [Description("N")]
        N,

        [Description("Q")]
        Q,

        [Description("R")]
        R,

        [Description("S")]
        S,

        [Description("T")]
        T,

        [Description("V")]
        V,

        [Description("W")]
        W,

        [Description("Z")]
        Z,

        /// <summary>
        /// From here the descriptions are no longer single characters. Code that expects a
        /// one-character line label must handle these members separately.
        /// </summary>
        [Description("4 Av")]
        Fourth_Avenue,

        [Description("6 Express")]
        Lexington_6_Express,

        [Description("Concourse")]
        Concourse,

        [Description("West End Peak")]
        West_End_Peak,

        [Description("Nassau")]
        Nassau,

        [Description("Williamsburg Bridge")]
        Williamsburg_Bridge,
    }

    /// <summary>
    /// No member carries a description, so only the member names are available as text. Local is 0
    /// and the default.
    /// </summary>
    public enum ServiceType
    {
        Local,
        Express,
        NonRevenue,
        InRevenueService,
    }

    /// <summary>
    /// Terminal stations, with Null at -1 marking "none" in the same way as BranchType.
    /// default(TerminalType) is New_Lots_Av (0), not Null.
    /// </summary>
    public enum TerminalType
    {
        [Description("N/A")]
        Null = -1,

        [Description("New Lots Av")]
        New_Lots_Av,

        [Description("Crown Hts-Utica Av")]
        Crown_Hts_Utica_Av,

        [Description("Flatbush Av")]
        Flatbush_Av,

        [Description("Atlantic Av-Barclays Ctr")]
        Atlantic_Av_Barclays_Ctr,

        [Description("Borough Hall")]
        Borough_Hall,

        [Description("Bowling Green")]
        Bowling_Green,

        [Description("South Ferry")]
        South_Ferry,

        [Description("Rector St")]
        Rector_St,

        [Description("Brooklyn Bridge-City Hall")]
        Brooklyn_Bridge,

        [Description("Chambers St")]
        Chambers_St,

        [Description("14 St-7 Av")]
        _14_St_7Av,

        [Description("34 St-Hudson Yards")]
        _34_St_Hudson_Yards,

        [Description("34 St-Penn Station")]
        _34_St_Penn_Station,

        [Description("Grand Central-42 St")]
        Grand_Central_42_St,

        [Description("Times Sq-42 St")]
        Times_Sq_42_St,

        [Description("Vernon Blvd")]
        Vernon_Blvd,

        [Description("Queensboro Plaza")]
        Queensboro_Plaza,

        [Description("86 St (Lex)")]
        _86_St_Lex,

        [Description("96 St (7 Av)")]
        _96_St_7Av,

        [Description("111 St")]
        _111_St,

        [Description("Mets-Willets Pt")]
        Mets_Willets_Pt,

        [Description("Flushing-Main St")]
        Flushing_Main_St,

        [Description("125 St")]
        _125_St,

        [Description("135 St")]
        _135_St,

        [Description("137 St")]
        _137_St,

        [Description("3 Av-138 St")]
        _3_Av_138_St,

        [Description("Harlem-148 St")]
        Harlem_148_St,

        [Description("149 St-Concourse")]
        _149_St_Concourse,

        [Description("3 Av-149 St")]
        _3_Av_149_St,

        [Description("161 St-Yankee Stadium")]
        _161_St_Yankee_Stadium,

        [Description("Hunts Point Av")]
        Hunts_Point_Av,

        [Description("Burnside Av")]
        Burnside_Av,

        [Description("E 180 St")]
        E_180_St,

        [Description("Parkchester")]
        Parkchester,

        [Description("Bedford Pk Blvd")]
        Bedford_Pk_Blvd,

        [Description("Pelham Bay Park")]
        Pelham_Bay_Park,

        [Description("Gun Hill Rd-White Plains")]
        Gun_Hill_Rd_White_Plains,

        [Description("Woodlawn")]
        Woodlawn,

        [Description("Van Cortlandt Pk")]
        Van_Cortlandt_Pk,

        [Description("Nereid Av")]
        Nereid_Av,

        [Description("Eastchester-Dyre")]
        Eastchester_Dyre,

        [Description("Wakefield-241 St")]
        Wakefield_241_St,

        /// <summary>
        /// The member name omits the station number that the description includes, so ToString
        /// output cannot stand in for the display text here.
        /// </summary>
        [Description("137 St (ex Broadway)")]
        ex_Broadway,

        [Description("145 St (ex Lenox)")]
        _145_St_ex_Lenox,

        [Description("Amsterdam Av (ex Lenox)")]
        Amsterdam_Av_ex_Lenox,

        [Description("25 St (Bway)")]
        _25_St_Bway,

        [Description("205 St")]
        _205_St,

        [Description("South Ferry (Wall St)")]
        South_Ferry_Wall_St,

        [Description("Crown Hts-New Lots")]
        Crown_Hts_New_Lots,

        [Description("Bedford Park Blvd-Grand Concourse")]
        Bedford_Park_Blvd_Grand_Concourse,
    }

    /// <summary>
    /// Car model identifiers starting at R110A = 0. Each description repeats the member name
    /// exactly, except for R32only.
    /// </summary>
    public enum TrainType
    {
        [Description("R110A")]
        R110A,

        [Description("R110B")]
        R110B,

        [Description("R142")]
        R142,

        [Description("R142A")]
        R142A,

        [Description("R143")]
        R143,

        [Description("R160")]
        R160,

        [Description("R179")]
        R179,

        [Description("R188")]
        R188,

        [Description("R211")]
        R211,

        [Description("R32")]
        R32,

        /// <summary>
        /// R32only is a separate member from R32, with its own value (R32 is 9, R32only is 10). A
        /// check for R32 does not match it.
        /// </summary>
        [Description("R32 Only")]
        R32only,

        [Description("R40")]
        R40,

        [Description("R42")]
        R42,

        [Description("R44")]
        R44,

        [Description("R46")]
        R46,

        [Description("R62A")]
        R62A,

        [Description("R68")]
        R68,

        [Description("R68A")]
        R68A,
    }
}
