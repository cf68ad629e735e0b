using System.Collections.Generic;
using GalriRo.Models;
using static GalriRo.Models.TerminalType;

namespace GalriRo.ADivision;

// The A Division (IRT) branches, each with its stations in order from the Bronx/Queens end.
// Location is the distance in metres from the first station of the branch.
public static class Branches
{
    private const ServiceType L = ServiceType.Local, E = ServiceType.Express;

    public static List<Branch> BranchesList = new()
    {
        B("Dyre Av",
            S("Eastchester-Dyre Av", 0, L, Eastchester_Dyre), S("Baychester Av", 1100), S("Gun Hill Rd", 2000), S("Pelham Pkwy", 3000),
            S("Morris Park", 3900)),
        B("White Plains Rd",
            S("Wakefield-241 St", 0, L, Wakefield_241_St), S("Nereid Av", 800, L, Nereid_Av), S("233 St", 1400), S("225 St", 2100),
            S("219 St", 2700), S("Gun Hill Rd", 3400, L, Gun_Hill_Rd_White_Plains), S("Burke Av", 4100), S("Allerton Av", 4800),
            S("Pelham Pkwy", 5500), S("Bronx Park East", 6200), S("E 180 St", 7000, E, E_180_St), S("West Farms Sq-E Tremont Av", 7700),
            S("174 St", 8300), S("Freeman St", 8900), S("Simpson St", 9500), S("Intervale Av", 10100), S("Prospect Av", 10700),
            S("Jackson Av", 11300), S("3 Av-149 St", 12000, L, _3_Av_149_St), S("149 St-Grand Concourse", 13100, E, _149_St_Concourse)),
        B("Jerome Av",
            S("Woodlawn", 0, L, Woodlawn), S("Mosholu Pkwy", 600), S("Bedford Park Blvd-Lehman College", 1300, L, Bedford_Pk_Blvd),
            S("Kingsbridge Rd", 2000), S("Fordham Rd", 2700), S("183 St", 3300), S("Burnside Av", 3900, L, Burnside_Av), S("176 St", 4500),
            S("Mt Eden Av", 5100), S("170 St", 5700), S("167 St", 6300), S("161 St-Yankee Stadium", 7000, E, _161_St_Yankee_Stadium),
            S("149 St-Grand Concourse", 7900, E, _149_St_Concourse)),
        B("Pelham",
            S("Pelham Bay Park", 0, L, Pelham_Bay_Park), S("Buhre Av", 700), S("Middletown Rd", 1300), S("Westchester Sq-E Tremont Av", 2000),
            S("Zerega Av", 2700), S("Castle Hill Av", 3300), S("Parkchester", 4000, E, Parkchester), S("St Lawrence Av", 4700),
            S("Morrison Av-Soundview", 5300), S("Elder Av", 5900), S("Whitlock Av", 6500), S("Hunts Point Av", 7300, E, Hunts_Point_Av),
            S("Longwood Av", 7900), S("E 149 St", 8500), S("E 143 St-St Mary's St", 9100), S("Cypress Av", 9700), S("Brook Av", 10300),
            S("3 Av-138 St", 11000, E, _3_Av_138_St)),
        B("Lexington Av",
            S("138 St-Grand Concourse", 0), S("125 St", 1100, E, _125_St), S("116 St", 1800), S("110 St", 2400), S("103 St", 3000),
            S("96 St", 3600), S("86 St", 4300, E, _86_St_Lex), S("77 St", 5000), S("68 St-Hunter College", 5700), S("59 St", 6400, E),
            S("51 St", 7100), S("Grand Central-42 St", 7900, E, Grand_Central_42_St), S("33 St", 8700), S("28 St", 9200), S("23 St", 9700),
            S("14 St-Union Sq", 10500, E), S("Astor Pl", 11100), S("Bleecker St", 11700), S("Spring St", 12300), S("Canal St", 12900),
            S("Brooklyn Bridge-City Hall", 13800, E, Brooklyn_Bridge), S("Fulton St", 14500, E), S("Wall St", 15000, E),
            S("Bowling Green", 15600, E, Bowling_Green)),
        B("Lenox Av",
            S("Harlem-148 St", 0, L, Harlem_148_St), S("145 St", 400), S("135 St", 1338, L, _135_St), S("125 St", 2100), S("116 St", 2900),
            S("Central Park North-110 St", 3500)),
        B("7 Av",
            S("Van Cortlandt Park-242 St", 0, L, Van_Cortlandt_Pk), S("238 St", 600), S("231 St", 1300), S("Marble Hill-225 St", 2100),
            S("215 St", 2900), S("207 St", 3500), S("Dyckman St", 4300), S("191 St", 5200), S("181 St", 6000), S("168 St", 7100),
            S("157 St", 7900), S("145 St", 8700), S("137 St-City College", 9200, L, _137_St), S("125 St", 10000), S("116 St-Columbia University", 10800),
            S("Cathedral Pkwy-110 St", 11400), S("103 St", 11900), S("96 St", 12461, E, _96_St_7Av), S("86 St", 13200), S("79 St", 13800),
            S("72 St", 14400, E), S("66 St-Lincoln Center", 15000), S("59 St-Columbus Circle", 15600), S("50 St", 16300),
            S("Times Sq-42 St", 16900, E, Times_Sq_42_St), S("34 St-Penn Station", 17600, E, _34_St_Penn_Station), S("28 St", 18100),
            S("23 St", 18600), S("18 St", 19000), S("14 St", 19500, E, _14_St_7Av), S("Christopher St", 20100), S("Houston St", 20700),
            S("Canal St", 21300), S("Franklin St", 21700), S("Chambers St", 22200, E, Chambers_St), S("WTC Cortlandt", 22800),
            S("Rector St", 23200, L, Rector_St), S("South Ferry", 23700, L, South_Ferry), S("Park Place", 24000, E), S("Fulton St", 24300, E),
            S("Wall St", 24600, E), S("Clark St", 24900, E), S("Borough Hall", 25300, E, Borough_Hall), S("Hoyt St", 25700)),
        B("Eastern Pkwy",
            S("Borough Hall", 0, E, Borough_Hall), S("Nevins St", 987, E), S("Atlantic Av-Barclays Ctr", 1500, E, Atlantic_Av_Barclays_Ctr),
            S("Bergen St", 2100), S("Grand Army Plaza", 2600), S("Eastern Pkwy-Brooklyn Museum", 3200), S("Franklin Av", 3895, E),
            S("Nostrand Av", 4600), S("Kingston Av", 5300), S("Crown Hts-Utica Av", 6000, E, Crown_Hts_Utica_Av), S("Sutter Av-Rutland Rd", 6900),
            S("Saratoga Av", 7700), S("Rockaway Av", 8400), S("Junius St", 9000), S("Pennsylvania Av", 9600), S("Van Siclen Av", 10300),
            S("New Lots Av", 11000, L, New_Lots_Av)),
        B("Nostrand Av",
            S("President St-Medgar Evers College", 0), S("Sterling St", 600), S("Winthrop St", 1200), S("Church Av", 1800), S("Beverly Rd", 2300),
            S("Newkirk Av-Little Haiti", 2900), S("Flatbush Av-Brooklyn College", 3600, L, Flatbush_Av)),
        B("Flushing",
            S("Flushing-Main St", 0, E, Flushing_Main_St), S("Mets-Willets Point", 1300, E, Mets_Willets_Pt), S("111 St", 2000, L, _111_St),
            S("103 St-Corona Plaza", 2600), S("Junction Blvd", 3200, E), S("90 St-Elmhurst Av", 3800), S("82 St-Jackson Hts", 4300),
            S("74 St-Broadway", 4900, E), S("69 St", 5400), S("Woodside-61 St", 6100, E), S("52 St", 6800), S("46 St-Bliss St", 7400),
            S("40 St-Lowery St", 8000), S("33 St-Rawson St", 8600), S("Queensboro Plaza", 9400, E, Queensboro_Plaza), S("Court Sq", 10200),
            S("Hunters Point Av", 10800), S("Vernon Blvd-Jackson Av", 11400, L, Vernon_Blvd), S("Grand Central-42 St", 13000, E, Grand_Central_42_St),
            S("5 Av", 13600), S("Times Sq-42 St", 14100, E, Times_Sq_42_St), S("34 St-Hudson Yards", 15800, L, _34_St_Hudson_Yards)),
    };

    private static Station S(string name, double location, ServiceType serviceType = L, TerminalType terminalType = Null)
    {
        return new Station { Name = name, Location = location, ServiceType = serviceType, TerminalType = terminalType };
    }

    private static Branch B(string name, params Station[] stations)
    {
        return new Branch { Name = name, Stations = new List<Station>(stations) };
    }
}
