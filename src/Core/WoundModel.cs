/*
 * Byte-sized enums for effect packet kinds and organs, plus fracture impact kinds.
 */
namespace Crimson.Core;

internal enum EffectKind : byte { Begin, Hit, Splash, Crack, Blast, PlayerHit }
internal enum Organ : byte { Unknown, Brain, Heart, Lung, Liver, Kidney, Abdomen, SoftTissue, Extremity, Neck }
internal enum FractureImpact { Other, Blunt, Piercing, Slicing, Stabbing }
