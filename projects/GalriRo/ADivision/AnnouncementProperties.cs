/*
 * Holds two shared string lists for the A Division code: announcer names and the bound or
 * destination labels a train can be announced with. Both are static fields set up once when the
 * class is first used, so every caller reads the same List instances and sees any change another
 * caller makes.
 */
using System.Collections.Generic;

namespace GalriRo.ADivision;

/// <summary>
/// Has no instance state; both lists live on the type itself and need no setup call before use.
/// </summary>
public static class AnnouncementProperties
{
    /// <summary>
    /// Announcer names in a fixed order; an index into this list stays meaningful only while no
    /// code inserts or removes entries, since both the field and the list are writable.
    /// </summary>
    public static List<string> Announcers = new()
        {
            "Dianne",
            "Jessica",
            "Catherine",
            "Kathleen",
            "Melissa",
            "Annie",
            "Charlie"
        };
    /// <summary>
    /// Bound labels, grouped roughly by terminal or area, where a label often comes in Local, plain
    /// and Express forms and some add a via qualifier naming the routing. The strings are stored
    /// exactly as they are meant to be shown, so any lookup by text must match spelling and spacing
    /// character for character.
    /// </summary>
    public static List<string> Bounds = new()
        {
            "Manhattan Local", "Manhattan", "Manhattan Express",
            "Manhattan Skip-Stop", "Manhattan Local via 7 Av",
            "Manhattan Express via 7 Av", "Manhattan via 4",
            "Manhattan via 5", "Manhattan via 6",
            "Brooklyn Local", "Brooklyn", "Brooklyn Express",
            "Brooklyn Express via 7 Av", "Brooklyn Express via Bowling Green",
            "Brooklyn via Wall St",
            "Bronx Local", "Bronx", "Bronx Express",
            "Bronx Skip-Stop", "Bronx Express via 7 Av",
            "Bronx Local via Lexington Av", "Bronx Express via Lexington Av",
            "Queens Local", "Queens", "Queens Express",
            "Woodlawn Local", "Woodlawn", "Woodlawn Express",
            "Woodlawn via 4", "Bedford Pk Blvd",
            "Burnside Av Local", "Burnside Av Express",
            "161 St", "149 St", "Harlem-148 St Local", "Harlem-148 St", 
            "Harlem-148 St Express", "125 St Local", "125 St", "125 St Express",
            "86 St Express", "86 St", "86 St Local", "Grand Central Local",
            "Grand Central", "Grand Central Express",
            "Brooklyn Bridge Local", "Brooklyn Bridge", "Brooklyn Bridge Express",
            "Bowling Green Local", "Bowling Green", "Bowling Green Express",
            "Wakefield Local", "Wakefield", "Wakefield Express", "Wakefield Express via Lexington Av",
            "Nereid Av Local", "Nereid Av", "Nereid Av Express", "Nereid Av via 2",
            "E 180 St Local", "E 180 St", "E 180 St Express", "E 180 St via 5",
            "Eastchester Local", "Eastchester", "Eastchester Express", "Eastchester via 5",
            "3 Av-149 St Local", "3 Av-149 St", "3 Av-149 St Express",
            "Borough Hall Local", "Atlantic Av Local",
            "Atlantic Av", "Atlantic Av Express",
            "Utica Av Local", "Utica Av", "Utica Av Express",
            "Flatbush Av Local", "Flatbush Av", "Flatbush Av Express",
            "Flatbush Av Express via 7 Av", "Flatbush Av via 2",
            "New Lots Av Local", "New Lots Av", "New Lots Av Express",
            "New Lots Av via 4",
            "Pelham Local", "Pelham", "Pelham Express", "Pelham Express in Bronx", 
            "Parkchester Local", "Parkchester", "Parckchester Express",
            "Hunts Pt Av Local", "3 Av-138 St",
            "Times Sq Local", "Times Sq", "Times Sq Express",
            "Burnside Av Local", "Burnside Av Express", "137 St",
            "137 St", "137 St Local via 1", "137 St Express via 1",
        };
}
