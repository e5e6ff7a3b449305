using System;
namespace VikingAllfather; internal static class GearRules{internal static int Quality(int requested,int normal,bool allowBeyond){if(requested<1||requested>100)throw new ArgumentException("Gear quality must be 1–100.");if(!allowBeyond&&requested>Math.Max(1,normal))throw new InvalidOperationException("Enable beyond-cap editing for this quality.");return requested;}}
