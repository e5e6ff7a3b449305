/*
 * Keeps death positions in memory, newest first, with at most three per character and world pair,
 * and stores them as one delimited string. Add validates each record and trims the oldest; Load
 * replays saved entries through Add.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
namespace VikingAllfather;
internal sealed class DeathRecord{public long Character;public long World;public long UtcTicks;public float X,Y,Z;}
internal sealed class DeathHistory{readonly List<DeathRecord>records=new();
internal DeathRecord[]For(long character,long world)=>records.Where(r=>r.Character==character&&r.World==world).Take(3).ToArray();
/// <summary>
/// Inserting at the front and removing matches past the third drops the oldest for that pair; other
/// pairs are untouched.
/// </summary>
internal void Add(DeathRecord record){if(!Rules.ValidDestination(record.X,record.Y,record.Z))throw new ArgumentException("Death coordinates are outside the supported travel range.");if(record.UtcTicks<0||record.UtcTicks>DateTime.MaxValue.Ticks)throw new ArgumentException("Invalid death timestamp.");records.Insert(0,record);foreach(var stale in records.Where(r=>r.Character==record.Character&&r.World==record.World).Skip(3).ToArray())records.Remove(stale);}
/// <summary>
/// Records are joined by ';' and fields by '|'; "R" keeps floats round-trippable.
/// </summary>
internal string Serialize()=>string.Join(";",records.Select(r=>string.Join("|",r.Character.ToString(CultureInfo.InvariantCulture),r.World.ToString(CultureInfo.InvariantCulture),r.UtcTicks.ToString(CultureInfo.InvariantCulture),r.X.ToString("R",CultureInfo.InvariantCulture),r.Y.ToString("R",CultureInfo.InvariantCulture),r.Z.ToString("R",CultureInfo.InvariantCulture))));
/// <summary>
/// Entries are read in reverse so Add's front insert rebuilds the saved order. Malformed entries
/// and ones Add rejects are skipped; null or empty text leaves no records.
/// </summary>
internal void Load(string text){records.Clear();foreach(var raw in (text??"").Split(';').Reverse()){var c=raw.Split('|');if(c.Length==6&&long.TryParse(c[0],NumberStyles.Integer,CultureInfo.InvariantCulture,out var ch)&&long.TryParse(c[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out var w)&&long.TryParse(c[2],NumberStyles.Integer,CultureInfo.InvariantCulture,out var ticks)&&Rules.FiniteFloat(c[3],out var x)&&Rules.FiniteFloat(c[4],out var y)&&Rules.FiniteFloat(c[5],out var z))try{Add(new DeathRecord{Character=ch,World=w,UtcTicks=ticks,X=x,Y=y,Z=z});}catch(ArgumentException){}}}
}
