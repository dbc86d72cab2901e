/*
 * Byte-backed enums choosing blood colour, stamp style and character mark style.
 */
namespace Crimson.Core;

public enum BloodKind : byte { Red, Orange, Green, Purple }
public enum BloodStampStyle : byte { Impact, Pool, Smear }
internal enum CharacterMarkStyle : byte { Bullet, Bruise }
