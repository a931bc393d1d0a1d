/*
 * Immutable value records carrying rope and hand drive inputs and one cart step's outcome.
 */
using System.Numerics;

namespace Brarato.Core.Mechanisms;

public readonly record struct RopeDrive(Vector3 At, Vector3 Way, float Speed);
public readonly record struct HandDrive(Vector3 At, Vector3 Velocity, float MostN, float Spin = 0, float MostTwistNm = 0);
/// <summary>
/// HandPush defaults to the zero vector when omitted.
/// </summary>
public readonly record struct CartStep(Vector3 Velocity, float Spin, float HandN, bool Still, Vector3 HandPush = default);
