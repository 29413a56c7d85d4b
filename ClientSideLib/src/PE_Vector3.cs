/*
 * Three-component float vector used for positions and directions, with arithmetic operators,
 * interpolation, projection and damping helpers, and IGameCommand serialization so it can be sent
 * as message content. Because it is a struct, values are copied on assignment, and the instance
 * methods Scale, Normalize and Deserialize change only the variable they are called on. The
 * helpers build on each other: SmoothDamp uses ClampMagnitude and Dot, ClampMagnitude uses
 * normalized, and normalized uses Magnitude with the kEpsilon threshold. Equality comes in two
 * forms: exact per-component Equals and tolerant ==/!=.
 */
using System;

namespace Tallatra
{
	public struct PE_Vector3 : IGameCommand
	{
		public float x;
		public float y;
		public float z;

		public PE_Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public PE_Vector3(float x, float y)
		{
			this.x = x;
			this.y = y;
			this.z = 0f;
		}

		/// <summary>
		/// Length at or below which Normalize returns zero instead of dividing, so near-zero
		/// vectors don't turn into huge or NaN components.
		/// </summary>
		public const float kEpsilon = 0.00001F;





		/// <summary>
		/// Each component is from + (to - from) * t, using t after PE_Mathf.Clamp01; for example,
		/// from.x 0, to.x 10 and t 0.25 give x = 2.5.
		/// </summary>
		public static PE_Vector3 Lerp(PE_Vector3 from, PE_Vector3 to, float t)
		{
			t = PE_Mathf.Clamp01(t);
			return new PE_Vector3(from.x + (to.x - from.x) * t, from.y + (to.y - from.y) * t, from.z + (to.z - from.z) * t);
		}

		/// <summary>
		/// Steps at most maxDistanceDelta along the straight line; for example, current (0,0,0),
		/// target (3,4,0) and max 2 give a unit direction (0.6,0.8,0) times 2, that is (1.2,1.6,0).
		/// The magnitude != 0 check keeps the division from running when the two points coincide.
		/// </summary>
		public static PE_Vector3 MoveTowards(PE_Vector3 current, PE_Vector3 target, float maxDistanceDelta)
		{
			PE_Vector3 a = target - current;
			float magnitude = a.magnitude;
			if (magnitude > maxDistanceDelta && magnitude != 0f)
			{
				return current + a / magnitude * maxDistanceDelta;
			}
			return target;
		}

		public static PE_Vector3 SmoothDamp(PE_Vector3 current, PE_Vector3 target, ref PE_Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
		{
			// Keeps omega = 2 / smoothTime finite. exp is a rational decay factor that equals 1 at
			// x = 0 and falls toward 0 as omega * deltaTime grows.
			smoothTime = PE_Mathf.Max(0.0001f, smoothTime);
			float omega = 2f / smoothTime;
			float x = omega * deltaTime;
			float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
			PE_Vector3 change = current - target;
			PE_Vector3 originalTo = target;
			float maxLength = maxSpeed * smoothTime;
			// Limits how far behind the target the value may lag; maxSpeed 10 and smoothTime 0.5
			// cap the offset at 5. The target is then rebuilt from the clamped offset.
			change = PE_Vector3.ClampMagnitude(change, maxLength);
			target = current - change;
			PE_Vector3 temp = (currentVelocity + omega * change) * deltaTime;
			currentVelocity = (currentVelocity - omega * temp) * exp;
			PE_Vector3 output = target + (change + temp) * exp;
			// A positive dot product means output has passed originalTo as seen from current, so
			// it snaps to the goal. For nonzero deltaTime the velocity line then yields zero,
			// because output equals originalTo.
			if (PE_Vector3.Dot(originalTo - current, output - originalTo) > 0f)
			{
				output = originalTo;
				currentVelocity = (output - originalTo) / deltaTime;
			}
			return output;
		}

		/// <summary>
		/// Index 0, 1 and 2 map to x, y and z; any other index throws in both get and set.
		/// </summary>
		public float this[int index]
		{
			get
			{
				switch (index)
				{
				case 0:
					return this.x;
				case 1:
					return this.y;
				case 2:
					return this.z;
				default:
					throw new IndexOutOfRangeException("Invalid PE_Vector3 index!");
				}
			}
			set
			{
				switch (index)
				{
				case 0:
					this.x = value;
					break;
				case 1:
					this.y = value;
					break;
				case 2:
					this.z = value;
					break;
				default:
					throw new IndexOutOfRangeException("Invalid PE_Vector3 index!");
				}
			}
		}

		/// Multiplies two vectors component-wise.
		public static PE_Vector3 Scale(PE_Vector3 a, PE_Vector3 b)
		{
			return new PE_Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		}

		/// Multiplies every component of this vector by the same component of /scale/.
		public void Scale(PE_Vector3 scale)
		{
			x *= scale.x; y *= scale.y; z *= scale.z;
		}

		/// Cross Product of two vectors.
		public static PE_Vector3 Cross(PE_Vector3 lhs, PE_Vector3 rhs)
		{
			return new PE_Vector3(lhs.y*rhs.z - lhs.z*rhs.y, lhs.z*rhs.x - lhs.x*rhs.z, lhs.x*rhs.y - lhs.y*rhs.x);
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
		}

		/// <summary>
		/// Compares components exactly, so two vectors that == treats as equal can still be unequal
		/// here.
		/// </summary>
		public override bool Equals(object other)
		{
			if (!(other is PE_Vector3)) return false;

			PE_Vector3 rhs = (PE_Vector3)other;
			return x.Equals(rhs.x) && y.Equals(rhs.y) && z.Equals(rhs.z);
		}

		/// <summary>
		/// Mirrors inDirection about the plane with normal inNormal, which must be unit length for
		/// a true mirror; for example, (1,-1,0) with normal (0,1,0) gives dot -1, plus (0,2,0),
		/// that is (1,1,0).
		/// </summary>
		public static PE_Vector3 Reflect(PE_Vector3 inDirection, PE_Vector3 inNormal)
		{
			return -2F * Dot(inNormal, inDirection) * inNormal + inDirection;
		}

		/// Makes this vector have a ::ref::magnitude of 1.
		public static PE_Vector3 Normalize(PE_Vector3 value)
		{
			float mag = Magnitude(value);
			if (mag > kEpsilon)
				return value / mag;
			else
				return PE_Vector3.zero;
		}

		/// <summary>
		/// Assigns to this, so called on a copy (such as a value read from a property) it changes
		/// only that copy.
		/// </summary>
		public void Normalize()
		{
			float mag = Magnitude(this);
			if (mag > kEpsilon)
				this = this / mag;
			else
				this = PE_Vector3.zero;
		}

		public PE_Vector3 normalized
		{
			get { return Normalize(this); }
		}

		/// <summary>
		/// String.Format uses the current culture, so the decimal separator may be a comma; 1.26
		/// prints as 1.3.
		/// </summary>
		public override string ToString()
		{
			return String.Format("({0:F1}, {1:F1}, {2:F1})", this.x, this.y, this.z);
		}

		public string ToString(string format)
		{
			return String.Format("({0}, {1}, {2})", this.x.ToString(format), this.y.ToString(format), this.z.ToString(format));
		}

		/// Dot Product of two vectors.
		public static float Dot(PE_Vector3 lhs, PE_Vector3 rhs)
		{
			return lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
		}

		/// Projects a vector onto another vector.
		public static PE_Vector3 Project(PE_Vector3 vector, PE_Vector3 onNormal)
		{
			// A zero-length onNormal would divide by zero, so it yields zero. Example: (2,3,0)
			// onto (0,2,0) gives dot 6 and sqrMag 4, so (0,2,0) * 6 / 4 = (0,3,0).
			float sqrMag = Dot(onNormal, onNormal);
			if (sqrMag < Single.Epsilon)
				return PE_Vector3.zero;
			else
				return onNormal * Dot(vector, onNormal) / sqrMag;
		}

		/// <summary>
		/// Returns the part of fromThat perpendicular to excludeThis; for example, excluding
		/// (0,1,0) from (2,3,0) leaves (2,0,0).
		/// </summary>
		public static PE_Vector3 Exclude(PE_Vector3 excludeThis, PE_Vector3 fromThat)
		{
			return fromThat - PE_Vector3.Project(fromThat, excludeThis);
		}

		public static float Angle(PE_Vector3 from, PE_Vector3 to)
		{
			// A zero vector normalizes to zero, so the dot product is 0 rather than NaN. The clamp
			// keeps rounding above 1 out of Acos, and 57.29578 converts radians to degrees.
			return PE_Mathf.Acos(PE_Mathf.Clamp(PE_Vector3.Dot(from.normalized, to.normalized), -1f, 1f)) * 57.29578f;
		}

		public static float Distance(PE_Vector3 a, PE_Vector3 b)
		{
			PE_Vector3 difference = new PE_Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
			return PE_Mathf.Sqrt(difference.x * difference.x + difference.y * difference.y + difference.z * difference.z);
		}

		public static PE_Vector3 ClampMagnitude(PE_Vector3 vector, float maxLength)
		{
			// Compares squared lengths to skip a square root; (6,8,0) with maxLength 5 has 100 >
			// 25, so it becomes (0.6,0.8,0) * 5 = (3,4,0).
			if (vector.sqrMagnitude > maxLength * maxLength)
				return vector.normalized * maxLength;
			return vector;
		}

		public static float Magnitude(PE_Vector3 a)
		{
			return PE_Mathf.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z);
		}

		/// Returns the length of this vector (Read Only).
		public float magnitude
		{
			get { return PE_Mathf.Sqrt(x * x + y * y + z * z); }
		}

		public static float SqrMagnitude(PE_Vector3 a)
		{
			return a.x * a.x + a.y * a.y + a.z * a.z;
		}

		/// Returns the squared length of this vector (Read Only).
		public float sqrMagnitude
		{
			get { return x * x + y * y + z * z; }
		}

		/// Returns a vector made from the smallest of two vectors for each
		/// component.
		public static PE_Vector3 Min(PE_Vector3 lhs, PE_Vector3 rhs)
		{
			return new PE_Vector3(PE_Mathf.Min(lhs.x, rhs.x), PE_Mathf.Min(lhs.y, rhs.y), PE_Mathf.Min(lhs.z, rhs.z));
		}

		/// Returns a vector made from the largest of two vectors for each
		/// component.
		public static PE_Vector3 Max(PE_Vector3 lhs, PE_Vector3 rhs)
		{
			return new PE_Vector3(PE_Mathf.Max(lhs.x, rhs.x), PE_Mathf.Max(lhs.y, rhs.y), PE_Mathf.Max(lhs.z, rhs.z));
		}


		/// <summary>
		/// Each of these direction properties builds a new vector on every read.
		/// </summary>
		public static PE_Vector3 zero
		{
			get { return new PE_Vector3(0f, 0f, 0f); }
		}
		public static PE_Vector3 one
		{
			get { return new PE_Vector3(1f, 1f, 1f); }
		}
		public static PE_Vector3 forward
		{
			get { return new PE_Vector3(0f, 0f, 1f); }
		}
		public static PE_Vector3 back
		{
			get { return new PE_Vector3(0f, 0f, -1f); }
		}
		public static PE_Vector3 up
		{
			get { return new PE_Vector3(0f, 1f, 0f); }
		}
		public static PE_Vector3 down
		{
			get { return new PE_Vector3(0f, -1f, 0f); }
		}
		public static PE_Vector3 left
		{
			get { return new PE_Vector3(-1f, 0f, 0f); }
		}
		public static PE_Vector3 right
		{
			get { return new PE_Vector3(1f, 0f, 0f); }
		}

		/// Adds two vectors.
		public static PE_Vector3 operator +(PE_Vector3 a, PE_Vector3 b)
		{
			return new PE_Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		/// Subtracts one vector from another.
		public static PE_Vector3 operator -(PE_Vector3 a, PE_Vector3 b)
		{
			return new PE_Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		/// Negates a vector.
		public static PE_Vector3 operator -(PE_Vector3 a)
		{
			return new PE_Vector3(-a.x, -a.y, -a.z);
		}

		/// Multiplies a vector by a number.
		public static PE_Vector3 operator *(PE_Vector3 a, float d)
		{
			return new PE_Vector3(a.x * d, a.y * d, a.z * d);
		}

		/// Multiplies a vector by a number.
		public static PE_Vector3 operator *(float d, PE_Vector3 a)
		{
			return new PE_Vector3(a.x * d, a.y * d, a.z * d);
		}

		/// Divides a vector by a number.
		public static PE_Vector3 operator /(PE_Vector3 a, float d)
		{
			return new PE_Vector3(a.x / d, a.y / d, a.z / d);
		}

		/// Returns true if the vectors are equal.
		public static bool operator ==(PE_Vector3 lhs, PE_Vector3 rhs)
		{
			// Returns false in the presence of NaN values.
			return SqrMagnitude(lhs - rhs) < 0.0000000001f;
		}

		/// Returns true if vectors are different.
		public static bool operator !=(PE_Vector3 lhs, PE_Vector3 rhs)
		{
			// Returns true in the presence of NaN values.
			return SqrMagnitude(lhs - rhs) >= 0.0000000001f;
		}

		/// <summary>
		/// Writes x, y, z as three 4-byte floats (12 bytes); the command code does not affect the
		/// layout.
		/// </summary>
		public void Serialize(System.IO.BinaryWriter bw, short command)
		{
			bw.Write(x);
			bw.Write(y);
			bw.Write(z);
		}

		/// <summary>
		/// Reads in the same x, y, z order as Serialize. When called through a boxed IGameCommand,
		/// as SerializationManager.Deserialize does, the filled values stay in that box.
		/// </summary>
		public void Deserialize(System.IO.BinaryReader br, short command)
		{
			x = br.ReadSingle();
			y = br.ReadSingle();
			z = br.ReadSingle();
		}
	}
}
