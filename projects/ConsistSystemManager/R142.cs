/*
 * Describes one train type, R142, to the consist manager by filling in the abstract members of
 * ConsistSystem. The constructor records the type and division it is given and fills Fleets and
 * Consists from the two Get methods, so both lists exist as soon as the object does. ActiveSet is
 * left unset here, but BuildActiveSet reads it, so a caller must assign a set before asking for
 * output. BuildActiveSet then fills two text templates with the chosen consist's name and car
 * numbers: a cab panel, and a ten-car exterior layout. It writes both into the application
 * directory, panel first.
 */
using ConsistSystemManager.Helpers;
using ConsistSystemManager.Models;
using GalriRo.Helpers;
using GalriRo.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace ConsistSystemManager
{
    /// <summary>
    /// Concrete ConsistSystem for one train type. Every override below either supplies data for
    /// this type or writes its output files, and the class keeps no state beyond its five
    /// properties.
    /// </summary>
    public class R142 : ConsistSystem
    {
        /// <summary>
        /// Assigned from the constructor argument and not checked against this class, so any
        /// TrainType value can be stored here.
        /// </summary>
        public override TrainType Name { get; set; }
        /// <summary>
        /// Stored as passed to the constructor; nothing else in this class reads it.
        /// </summary>
        public override DivisionType Division { get; set; }
        /// <summary>
        /// Filled by GetFleets during construction. Because the setter is public, a caller can
        /// later replace the list without GetFleets being called again.
        /// </summary>
        public override List<Fleet> Fleets { get; set; }
        /// <summary>
        /// Holds enum description strings rather than ConsistType values; it is filled by
        /// GetConsists during construction.
        /// </summary>
        public override List<string> Consists { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays at its default until a caller assigns it.
        /// BuildActiveSet dereferences it without a check, reading Consist, FrontSet.Cars and
        /// BackSet.Cars. It must therefore be assigned before that call, and each half must hold at
        /// least five cars.
        /// </summary>
        public override TrainSet ActiveSet { get; set; }
        /// <summary>
        /// Assigns the two plain properties first, then builds both lists through the overridable
        /// Get methods. As written, neither Get method reads Name or Division, so the order of
        /// these steps does not change the result for this class.
        /// </summary>
        public R142(TrainType name, DivisionType division)
        {
            // Kept exactly as given; the constructor does no validation of either argument.
            this.Name = name;
            this.Division = division;
            // GetFleets builds a new list on every call, so this property gets its own list, not a
            // shared one.
            this.Fleets = GetFleets();
            // Holds the same description strings that BuildActiveSet later produces for
            // ActiveSet.Consist.
            this.Consists = GetConsists();
        }

        /// <summary>
        /// Builds a fresh list on each call from two calls to the shared ConstructFleets helper.
        /// The fleets from the first call are appended before those of the second, so the result
        /// keeps that order.
        /// </summary>
        public override List<Fleet> GetFleets()
        {
            // Accumulator for the two groups; an empty list is still returned if both helper calls
            // yield nothing.
            List<Fleet> returnme = new List<Fleet>();
            // The two calls pass the same first argument, 5, and differ only in their last two
            // numbers, so the groups are built the same way apart from that pair.
            returnme.AddRange(ConstructFleets(5, 1101, 1250));
            // Appended after the first group, so these fleets follow the ones from the 1101 and
            // 1250 call in the returned list.
            returnme.AddRange(ConstructFleets(5, 6301, 7180));
            return returnme;
        }

        /// <summary>
        /// Returns a new two-item list on each call, in the order LI1 then LI2. Each item is the
        /// display description of a ConsistType value, produced by the same helper BuildActiveSet
        /// applies to ActiveSet.Consist. The strings here therefore match what is substituted into
        /// the panel file for the same enum value.
        /// </summary>
        public override List<string> GetConsists()
        {
            // The collection initialiser builds the list inline. To offer another consist, add its
            // ConsistType value here; BuildActiveSet resolves whichever value is placed in
            // ActiveSet.Consist through the same description lookup.
            return new List<string>
            {
                EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), ConsistType.R142_LI1),
                EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), ConsistType.R142_LI2),
            };
        }

        /// <summary>
        /// Writes two files in a fixed order: first the panel file from the template below with the
        /// consist name filled in, then the exterior configuration with ten car numbers filled in.
        /// Each write replaces any existing file of that name. If the second step throws, for
        /// example because one half of ActiveSet has fewer than five cars, the new panel file has
        /// already been written and stays on disk beside the older configuration.
        /// </summary>
        public override void BuildActiveSet()
        {
            // Panel template; each object block lists model files plus functions that pick the
            // shown state or the motion. The speed digits scale by 2.23693629, metres per second
            // to miles per hour. At 10 m/s that gives 22.37, so the ones digit is
            // floor[mod[22.37,10]] = 2 and the tens digit is floor[mod[22.37,100]*0.1] = 2. The
            // clock digits treat pluginstate[29] as seconds: 45296 gives an hours tens digit of
            // floor[45296/36000] = 1 and an hours ones digit of floor[mod[45296,36000]/3600] = 2,
            // then minutes 3 and 4 and seconds 5 and 6. Distances multiply by 3.2808, metres to
            // feet.
            string file = @"[object]
states = 3D  cab/{Consist Name}.b3d

[object]
states = 3D  cab/CabMain.b3d

[object]
states = 3D  cab/GlareWindow.b3d
RotateXFunction = if[PluginState[108], max[value-delta*5,0], min[value+delta*2.5,1.75]]
RotateXDirection = -4, 0, 0

Position = 0.83,2.95,7.2
[object]
states = 3D  cab/R142Front.b3d

[object]
states = 3D  cab/PanelIND.b3d

[Include]
Headlights/Headlights.animated


[object]
states = 3D  Cab/DoorLight.b3d, 3D  cab/DoorLightOn1.b3d
statefunction = if[doors == 0,0,1]

[Object]
states = 3D  Cab/BreakLight.b3d, 3D  cab/DoorLightOn.b3d
StateFunction = brakenotch > 0 & straightAirPipe > 10000.6

[object]
states = 3D  cab\HornL.b3d
Position = 0.04,0.197,-0.02

[object]
states = 3D  cab/HornR.b3d
TranslateYFunction = -0.0035 * PrimaryKlaxon
RotateYdamping = 80,1
RotateXdamping = 80,1
RotateZdamping = 80,1
Position = 0.01,0.197,-0.02

[object]
States = 3D  cab/DriverChainR.b3d
Position = -0.5,0.1,7.6
RotateYFunction = -acceleration/15
RotateYDamping = 5, 0.01

[object]
States = 3D  cab/DriverChainL.b3d
Position = .5,0.1,7.6
RotateYFunction = acceleration/15
RotateYDamping = 5, 0.01



;;digit1;;
[object]
States = 3D  Cab/Speedometer Digits\0.b3d, 3D  Cab/Speedometer Digits\1.b3d, 3D  Cab/Speedometer Digits\2.b3d,3D  Cab/Speedometer Digits\3.b3d,3D  Cab/Speedometer Digits\4.b3d,3D  Cab/Speedometer Digits\5.b3d,3D  Cab/Speedometer Digits\6.b3d,3D  Cab/Speedometer Digits\7.b3d,3D  Cab/Speedometer Digits\8.b3d,3D  Cab/Speedometer Digits\9.b3d
stateFunction = floor[mod[Abs[speedometer] * 2.23693629, 10]]
position =  0.727,2.16,7.125
rotatexfunction = 0.325
rotateyfunction = -0
RefreshRate = 0.5

;;digit2;;
[object]
States =3D  Cab/Speedometer Digits\01.b3d,3D  Cab/Speedometer Digits\1.b3d,3D  Cab/Speedometer Digits\2.b3d,3D  Cab/Speedometer Digits\3.b3d,3D  Cab/Speedometer Digits\4.b3d,3D  Cab/Speedometer Digits\5.b3d,3D  Cab/Speedometer Digits\6.b3d,3D  Cab/Speedometer Digits\7.b3d,3D  Cab/Speedometer Digits\8.b3d,3D  Cab/Speedometer Digits\9.b3d
stateFunction = floor[mod[Abs[speedometer] * 2.23693629, 100] * 0.1]
position =  0.705,2.16,7.125
rotatexfunction = 0.325
rotateyfunction = -0
RefreshRate = 0.4


[object]
States = 3D  cab/MC.b3d
Position = 0.885,1.959,6.88
TranslateZFunction = if[powerNotch >= 1, 0.001 * powerNotch, -0.001 * brakeNotchLinear]
RotateXFunction = if[powerNotch >= 1, 0.1 * powerNotch, -0.1 * brakeNotchLinear]
RotateZDirection = 0,-1,1
RotateZFunction = if[emergencybrake == 1,1.5,0]
RotateXDamping = 20, 0.5
RotateZDamping = 20, 0.5

[object]
states = 3D  cab/MCplate.b3d
Position = 0.885,1.93,6.885
TranslateZFunction = if[powerNotch >= 1, 0.001 * powerNotch, -0.001 * brakeNotchLinear]
RotateXFunction = if[powerNotch >= 1, 0.1 * powerNotch, -0.1 * brakeNotchLinear]
RotateZDirection = 0,-1,1
RotateXDamping = 20, 0.5
RotateZDamping = 20, 0.5

[object]
states = 3D  cab/Window.b3d
TranslateZFunction = if[PluginState[102], max[value-delta*0.5,0], min[value+delta*0.5,0.35]]
TranslateZDirection = 0, -1.9, 0


;================================
;++++++++++++++++++++++++++++++++

;TOD OPERATION By Panel_Author/jdoe

;++++++++++++++++++++++++++++++++
;================================

[Include]
3D  cab/TOD/Glass Overlay.b3d
Position = 0,0,-0.001

;[][][][][][][]
;-> Date
;[]][][][]][][]
;-----------------------------
;Months
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[pluginstate[61] / 10]
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * mod[pluginstate[61], 10]
Position = 0.0031,0,0

[Include]
3D  cab/TOD/Date Separators.b3d

;Days
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[pluginstate[60] / 10]
Position = 0.008,0,0
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * mod[pluginstate[60],10]
Position = 0.0111,0,0

[Include]
3D  cab/TOD/Date Separators.b3d
Position = 0.0079,0,0

;Years
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[pluginstate[62] / 1000]
Position = 0.016,0,0
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * mod[floor[pluginstate[62] / 100],10]
Position = 0.0191,0,0
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * mod[floor[pluginstate[62] / 10],10]
Position = 0.0222,0,0
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * mod[pluginstate[62],10]
Position = 0.0253,0,0
;--------------------------------
;[][][][][][]
;-> Time
;[][][][][][]
;--------------------------------
;Hours
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[mod[pluginstate[29],(60*60*24)] / (60*60*10)]
Position = 0.1582,0.0009,0.0005
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[mod[pluginstate[29],(60*60*10)] / (60*60)]
Position = 0.1613,0.0009,0.0005

[Include]
3D  cab/TOD/Time Separators.b3d

;Minutes
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[mod[pluginstate[29],(60*60)] / (60*10)]
Position = 0.1689,0.0009,0.0005
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[mod[pluginstate[29],(60*10)] / (60)]
Position = 0.172,0.0009,0.0005

[Include]
3D  cab/TOD/Time Separators.b3d
Position = 0.0107,0,0

;Seconds
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[mod[pluginstate[29],(60)] / (10)]
Position = 0.1796,0.0009,0.0005
[Object]
States = 3D  cab/TOD/Date-Time Numbers.b3d
TextureShiftXFunction = 0.1 * floor[mod[pluginstate[29],(10)]]
Position = 0.1827,0.0009,0.0005
;--------------------------------

;=========================================
;OPERATING SCREEN SECTION
;=========================================

[Object]
States = 3D  cab/TOD/Special Message Selection.b3d, 3D  cab/TOD/Display Time Setup.b3d, 3D  cab/TOD/Stopping Pattern Selection Screen.b3d, 3D  cab/TOD/Operating Screen.b3d, 3D  cab/TOD/Route Pre-Selection Screen.b3d, 3D  cab/TOD/Route Selection Screen.b3d
StateFunction = pluginstate[10] + 3
RefreshRate = 2

[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Next Stop.b3d
StateFunction = (!pluginstate[10]) * (pluginstate[47] == -1) - 1
RefreshRate = 2

[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Destination.b3d
StateFunction = (!pluginstate[10]) * pluginstate[47] - 1
RefreshRate = 1.5

[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Display Time Setup.b3d
StateFunction = (!pluginstate[10]) * (pluginstate[47] == -2) - 1
RefreshRate = 1

[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Special Automatic Messages.b3d
StateFunction = (!pluginstate[10]) * (pluginstate[47] == -3) - 1
RefreshRate = 1

[Object]
States = 3D  cab/TOD/Distance Numbers.b3d
StateFunction = ((!pluginstate[10])*pluginstate[21]*(3.2808 * abs[pluginstate[24]]/1000>=1)) - 1
TextureShiftXFunction = floor[3.2808 * abs[pluginstate[24]] / 1000] / 10
RefreshRate = 0.5

[Object]
States = 3D  cab/TOD/Distance Numbers.b3d
StateFunction = ((!pluginstate[10])*pluginstate[21]*(3.2808 * abs[pluginstate[24]]/100>=1)) - 1
TextureShiftXFunction = floor[3.2808 * abs[pluginstate[24]] / 100] / 10
Position = 0.0027,0,0
RefreshRate = 0.5

[Object]
States = 3D  cab/TOD/Distance Numbers.b3d
StateFunction = ((!pluginstate[10])*pluginstate[21]*(3.2808 * abs[pluginstate[24]]/10>=1)) - 1
TextureShiftXFunction = floor[3.2808 * abs[pluginstate[24]] / 10] / 10
Position = 0.0054,0,0
RefreshRate = 0.5

[Object]
States = 3D  cab/TOD/Distance Numbers.b3d
StateFunction = (!pluginstate[10])*pluginstate[21] - 1
TextureShiftXFunction = floor[3.2808 * abs[pluginstate[24]]] / 10
Position = 0.0081,0,0
RefreshRate = 0.5

[Object]
States = 3D  cab/TOD/ft.b3d
StateFunction = (!pluginstate[10])*pluginstate[21] - 1

[Include]
Programs/{Consist Name}/Assembly.animated

;=========================================
;ROUTE PRE-SELECTION SCREEN SECTION
;=========================================

;D#00 Line
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = pluginstate[10] - 1
TextureShiftYFunction = 0
RefreshRate = 0.5

;D#01 Line
[Object]
States = 3D  cab/TOD/Box Line.b3d
StateFunction = pluginstate[10] - 1
TextureShiftYFunction = Min[Reciprocal[11] * pluginstate[1],1]
RefreshRate = 0.5
Position = 0.0262,0,0
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = (pluginstate[10] * (pluginstate[40] == 1)) - 1
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = (pluginstate[10] * (pluginstate[40] == -1)) - 1

;I#00 Interval
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = pluginstate[10] - 1
TextureShiftYFunction = 0
RefreshRate = 0.5
Position = 0.0607,0,0

;I#01 Interval
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = pluginstate[10] - 1
TextureShiftYFunction = 0
RefreshRate = 0.5
Position = 0.0869,0,0

;I#02 Interval
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = pluginstate[10] - 1
TextureShiftYFunction = 0
RefreshRate = 0.5
Position = 0.1131,0,0

;I#03 Interval
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = pluginstate[10] - 1
TextureShiftYFunction = 0
RefreshRate = 0.5
Position = 0.1393,0,0

;Accept Selection
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Accept Selection.b3d
StateFunction = (pluginstate[10] * pluginstate[48]) - 1

;Operating Screen
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Operating Screen.b3d
StateFunction = (pluginstate[10] * (pluginstate[47] == -1)) - 1

;=========================================
;ROUTE SELECTION SCREEN SECTION
;=========================================

;1
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= 0 & (pluginstate[1] - 3) <= 58), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3)
RefreshRate = 0.5

;2
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -1 & (pluginstate[1] - 3) <= 57), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005
RefreshRate = 0.5
Position = 0,-0.0048,-0.0026

;3
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -2 & (pluginstate[1] - 3) <= 56), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 2
RefreshRate = 0.5
Position = 0,-0.0096,-0.0052

;4
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -3 & (pluginstate[1] - 3) <= 55), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 3
RefreshRate = 0.5
Position = 0,-0.0144,-0.0078

;5
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -4 & (pluginstate[1] - 3) <= 54), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 4
RefreshRate = 0.5
Position = 0,-0.0192,-0.0104

;6
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -5 & (pluginstate[1] - 3) <= 53), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 5
RefreshRate = 0.5
Position = 0,-0.024,-0.013

;7
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -6 & (pluginstate[1] - 3) <= 52), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 6
RefreshRate = 0.5
Position = 0,-0.0288,-0.0156

;8
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -7 & (pluginstate[1] - 3) <= 51), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 7
RefreshRate = 0.5
Position = 0,-0.0336,-0.0182

;9
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -8 & (pluginstate[1] - 3) <= 50), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 8
RefreshRate = 0.5
Position = 0,-0.0384,-0.0208

;10
[Object]
States = 3D  cab/TOD/Default.b3d,3D  cab/TOD/1 Line Programs.b3d,3D  cab/TOD/2 Line Programs.b3d,3D  cab/TOD/3 Line Programs.b3d,3D  cab/TOD/4 Line Programs.b3d,3D  cab/TOD/5 Line Programs.b3d,3D  cab/TOD/6 Line Programs.b3d,3D  cab/TOD/7 Line Programs.b3d,3D  cab/TOD/S Line Programs.b3d
StateFunction = if[pluginstate[10] == 2 & ((pluginstate[1] - 3) >= -9 & (pluginstate[1] - 3) <= 49), pluginstate[22] - (11 * (pluginstate[22] == 21)) , -1 ]
TextureShiftYFunction = 0.005 * (pluginstate[1] - 3) + 0.005 * 9
RefreshRate = 0.5
Position = 0,-0.0432,-0.0234

[Object]
States = 3D  cab/TOD/Selection Box.b3d
StateFunction = (pluginstate[10] == 2) - 1
RefreshRate = 0.5

;Operating Screen
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Operating Screen.b3d
StateFunction = (pluginstate[10] * pluginstate[47] * (!Max[pluginstate[48],pluginstate[49]]) == 2) - 1

;Accept Selected Route
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Accept Selected Route.b3d
StateFunction = (pluginstate[10] * pluginstate[47] * pluginstate[48] == 2) - 1

;Accept and Modify Stopping Pattern
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Accept and Modify Stopping Pattern.b3d
StateFunction = (pluginstate[10] * (pluginstate[47] * pluginstate[48] == -1) == 2) - 1

;New Route Pre-Selection
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/New Route Pre-Selection.b3d
StateFunction = (pluginstate[10] * pluginstate[49] == 2) - 1

;Previous Screen
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Previous Screen.b3d
StateFunction = (pluginstate[10] * (pluginstate[47] * (!pluginstate[48]) == -1) == 2) - 1

;Up
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = (pluginstate[10] * (pluginstate[40] == -1) == 2) - 1
Position = 0.0235,-0.0707, -0.0381

;Down
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = (pluginstate[10] * (pluginstate[40] == 1) == 2) - 1
Position = 0.0570, -0.0239, -0.0128


;=========================================
;STOPPING PATTERN SELECTION SCREEN SECTION
;=========================================

[Object]
States = 3D  cab/TOD/Selection Box-SP.b3d
StateFunction = (pluginstate[10] == -1) - 1
RefreshRate = 0.5

;Up
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[40] == -1)) - 1
Position = 0.0070, -0.0707, -0.0381

;Down
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[40] == 1)) - 1
Position = 0.0405, -0.0239, -0.0128

;Toggle Active/Skip
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Toggle Active-Skip Status.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[50] == 1)) - 1

;Current Station (synchronize)
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Current Station (synchronize).b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[49] == 1)) - 1

;Accept Station Selection
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Accept Station Selection.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[48] == 1)) - 1

;New Route Selection
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/New Route Selection.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[51] == 1)) - 1

;Turn Automatic Messages Off
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Turn Automatic Messages Off.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[52] == 1)) - 1

;Operating Screen
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Operating Screen.b3d
StateFunction = ((pluginstate[10] == -1) * (pluginstate[47] * (!pluginstate[51]) * (!pluginstate[48]) == 1)) - 1

;=========================================
;DISPLAY TIME SETUP SCREEN SECTION
;=========================================

[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[40] == 1)) - 1
Position = 0.0055,0,0
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = (pluginstate[10] == -2) - 1
TextureShiftYFunction = Min[Reciprocal[10] * pluginstate[1],1]
Position = 0.0317,0,0
RefreshRate = 0.5
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[40] == -1)) - 1
Position = 0.0055,0,0



[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[41] == 1)) - 1
Position = 0.0317,0,0
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = (pluginstate[10] == -2) - 1
TextureShiftYFunction = Min[Reciprocal[10] * pluginstate[2],1]
Position = 0.0579,0,0
RefreshRate = 0.5
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[41] == -1)) - 1
Position = 0.0317,0,0



[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[42] == 1)) - 1
Position = 0.0633,0,0
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = (pluginstate[10] == -2) - 1
TextureShiftYFunction = Min[Reciprocal[10] * pluginstate[3],1]
Position = 0.0895,0,0
RefreshRate = 0.5
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[42] == -1)) - 1
Position = 0.0633,0,0



[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[43] == 1)) - 1
Position = 0.0895,0,0
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = (pluginstate[10] == -2) - 1
TextureShiftYFunction = Min[Reciprocal[10] * pluginstate[4],1]
Position = 0.1157,0,0
RefreshRate = 0.5
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[43] == -1)) - 1
Position = 0.0895,0,0


[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[44] == 1)) - 1
Position = 0.121,0,0
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = (pluginstate[10] == -2) - 1
TextureShiftYFunction = Min[Reciprocal[10] * pluginstate[5],1]
Position = 0.1472,0,0
RefreshRate = 0.5
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[44] == -1)) - 1
Position = 0.121,0,0


[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[45] == 1)) - 1
Position = 0.1471,0,0
[Object]
States = 3D  cab/TOD/Box Number.b3d
StateFunction = (pluginstate[10] == -2) - 1
TextureShiftYFunction = Min[Reciprocal[10] * pluginstate[6],1]
Position = 0.1733,0,0
RefreshRate = 0.5
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[45] == -1)) - 1
Position = 0.1471,0,0

;Operating Screen
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Operating Screen.b3d
StateFunction = ((pluginstate[10] == -2) * (pluginstate[47] == 2) * (!pluginstate[48])) - 1

;Accept Time
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Accept Time.b3d
StateFunction = ((pluginstate[10] == -2) * pluginstate[48]) - 1

;=========================================
;SPECIAL AUTOMATIC MESSAGES SCREEN SECTION
;=========================================

;1
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= 0 & (pluginstate[1] - 3) <= 49)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2)
RefreshRate = 0.5

;2
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -1 & (pluginstate[1] - 3) <= 48)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 
RefreshRate = 0.5
Position = 0,-0.0048,-0.0026

;3
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -2 & (pluginstate[1] - 3) <= 47)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 2
RefreshRate = 0.5
Position = 0,-0.0096,-0.0052

;4
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -3 & (pluginstate[1] - 3) <= 46)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 3
RefreshRate = 0.5
Position = 0,-0.0144,-0.0078

;5
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -4 & (pluginstate[1] - 3) <= 45)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 4
RefreshRate = 0.5
Position = 0,-0.0192,-0.0104

;6
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -5 & (pluginstate[1] - 3) <= 44)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 5
RefreshRate = 0.5
Position = 0,-0.024,-0.013

;7
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -6 & (pluginstate[1] - 3) <= 43)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 6
RefreshRate = 0.5
Position = 0,-0.0288,-0.0156

;8
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -7 & (pluginstate[1] - 3) <= 42)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 7
RefreshRate = 0.5
Position = 0,-0.0336,-0.0182

;9
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -8 & (pluginstate[1] - 3) <= 41)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 8
RefreshRate = 0.5
Position = 0,-0.0384,-0.0208

;10
[Object]
States = 3D  cab/TOD/Special Messages.b3d
StateFunction = (pluginstate[10] == -3 & ((pluginstate[1] - 2) >= -9 & (pluginstate[1] - 3) <= 40)) - 1
TextureShiftYFunction = 0.02 * (pluginstate[1] - 2) + 0.02 * 9
RefreshRate = 0.5
Position = 0,-0.0432,-0.0234

[Object]
States = 3D  cab/TOD/Selection Box.b3d
StateFunction = (pluginstate[10] == -3) - 1
Position = 0,0.0096,0.0052
RefreshRate = 0.5

;Play Selected Special Message
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Play Selected Special Message.b3d
StateFunction = ((pluginstate[10] == -3) * pluginstate[48]) - 1

;Up
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Up.b3d
StateFunction = ((pluginstate[10] == -3) * (pluginstate[40] == -1)) - 1
Position = 0.0234, -0.0707, -0.0381

;Down
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Down.b3d
StateFunction = ((pluginstate[10] == -3) * (pluginstate[40] == 1)) - 1
Position = 0.0570, -0.0238, -0.0129

;Operating Screen
[Object]
States = 3D  cab/TOD/Misc Buttons Pressed/Operating Screen.b3d
StateFunction = ((pluginstate[10] == -3) * (pluginstate[47] == 3)) - 1

;=========================================
;TROUBLE SCREEN SECTION
;=========================================



;=========================================
;MAINTENANCE SCREEN SECTION
;=========================================

";
            // Replace swaps every occurrence, so the cab model path and the Programs include path
            // both receive the same name, the enum description of ActiveSet.Consist. The written
            // paths therefore point at a model and a folder named after that description. A null
            // ActiveSet throws here, before anything is written.
            file = file.Replace("{Consist Name}", EnumDisplayHelper.GetEnumDescription(typeof(ConsistType), ActiveSet.Consist));
            // Writes Panel.animated into the directory given by PathHelper, overwriting any
            // earlier copy, so the file always reflects only the most recent call.
            File.WriteAllText(Path.Combine(PathHelper.GetAppDirectory(), "Panel.animated"), file);

            //BUILD THE EXTENSION CFG
            string extension = @"[exterior]

;CAR 1




[Car0]
Object = Body\{Car Number 1}A.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie0]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie1]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 2



[Car1]
Object = Body\{Car Number 2}B.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie2]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie3]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 3



[Car2]
Object = Body\{Car Number 3}B.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie4]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie5]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 4



[Car3]
Object = Body\{Car Number 4}B.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie6]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie7]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 5



[Car4]
Object = Body\{Car Number 5}A.animated
Length = 15.69
Axles = -5.48, 5.48
Reversed = True
[Bogie8]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie9]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 6


[Car5]
Object = Body\{Car Number 6}A.animated
Length = 15.69
Axles = -5.48, 5.48
Reversed = False
[Bogie10]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie11]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 7



[Car6]
Object = Body\{Car Number 7}B.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie12]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie13]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 8



[Car7]
Object = Body\{Car Number 8}B.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie14]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie15]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 9



[Car8]
Object = Body\{Car Number 9}B.animated
Length = 15.69
Axles = -5.48, 5.48

[Bogie16]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie17]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

;CAR 10

[Car9]
Object = Body\{Car Number 10}A.animated
Length = 15.69
Axles = -5.48, 5.48
Reversed = True
[Bogie18]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
[Bogie19]
Object = Body\Truck\Truck.animated
Axles = -1.04, 1.04
Reversed = True

[coupler0]
distances = -0.07,-0.07

[coupler1]
distances = -0.07,-0.07

[coupler2]
distances = -0.07,-0.07

[coupler3]
distances = -0.07,-0.07

[coupler4]
distances = -0.04,-0.04

[coupler5]
distances = -0.07,-0.07

[coupler6]
distances = -0.07,-0.07

[coupler7]
distances = -0.07,-0.07

[coupler8]
distances = -0.07,-0.07";
            // Cars 1 to 5 come from FrontSet.Cars[0] to [4], and cars 6 to 10 from BackSet.Cars[0]
            // to [4], so a half with fewer than five cars throws here. The closing brace in each
            // token stops {Car Number 1} from matching inside {Car Number 10}, so the order of the
            // chain does not matter. In the template, cars 1, 5, 6 and 10 load an A model and the
            // others a B model. Cars 5 and 10 are reversed, and coupler4 uses -0.04 where the
            // other eight couplers use -0.07.
            extension = extension.Replace("{Car Number 1}", ActiveSet.FrontSet.Cars[0].Number).Replace("{Car Number 2}", ActiveSet.FrontSet.Cars[1].Number).Replace("{Car Number 3}", ActiveSet.FrontSet.Cars[2].Number).Replace("{Car Number 4}", ActiveSet.FrontSet.Cars[3].Number).Replace("{Car Number 5}", ActiveSet.FrontSet.Cars[4].Number).Replace("{Car Number 6}", ActiveSet.BackSet.Cars[0].Number).Replace("{Car Number 7}", ActiveSet.BackSet.Cars[1].Number).Replace("{Car Number 8}", ActiveSet.BackSet.Cars[2].Number).Replace("{Car Number 9}", ActiveSet.BackSet.Cars[3].Number).Replace("{Car Number 10}", ActiveSet.BackSet.Cars[4].Number);
            // Writes Extensions.cfg beside Panel.animated, overwriting any earlier file. Since the
            // panel file was written first, a failure at this step leaves the new panel paired
            // with whatever Extensions.cfg existed before.
            File.WriteAllText(Path.Combine(PathHelper.GetAppDirectory(), "Extensions.cfg"), extension);
        }
    }
}
