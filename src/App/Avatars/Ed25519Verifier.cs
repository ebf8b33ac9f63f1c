/*
 * Checks Ed25519 signatures with BigInteger arithmetic modulo 2^255 − 19. Points are four-element
 * arrays in extended coordinates (X, Y, Z, T). DecodePoint and RecoverX build them from 32-byte
 * encodings, AddPoints and ScalarMultiply combine them, and PointsEqual compares them. Verify
 * accepts when S·B equals R + h·A.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using StringTable = AppHost.StringTable;

namespace App.Avatars;

public static class Ed25519Verifier
{
	public const string EncodedKeyMaterial = "NbnfYGaMd56iX8UMzhsGdFeoWMsYe4c8dgM987JiVJI=";
	private static readonly BigInteger FieldPrime = BigInteger.Pow(2, 255) - 19;
	private static readonly BigInteger GroupOrder = BigInteger.Pow(2, 252) + BigInteger.Parse(StringTable.BZ());
	/// <summary>
	/// Curve constant d = −121665/121666 mod p.
	/// </summary>
	private static readonly BigInteger CurveD = Mod(-121665 * Inverse(121666));
	private static readonly BigInteger SqrtMinusOne = BigInteger.ModPow(2, (FieldPrime - 1) / 4, FieldPrime);
	/// <summary>
	/// Static fields initialize in textual order, so CurveD and SqrtMinusOne exist before
	/// CreateBasePoint runs.
	/// </summary>
	private static readonly BigInteger[] BasePoint = CreateBasePoint();

	private static BigInteger Mod(BigInteger value)
	{
		BigInteger bigInteger = value % FieldPrime;
		// C# % keeps the dividend's sign, so Mod(−3) yields p − 3.
		return bigInteger.Sign >= 0 ? bigInteger : bigInteger + FieldPrime;
	}

	private static BigInteger Inverse(BigInteger value)
	{
		// For prime p, a^(p−2) is a's inverse; zero maps to zero.
		return BigInteger.ModPow(Mod(value), FieldPrime - 2, FieldPrime);
	}

	private static BigInteger[] CreateBasePoint()
	{
		BigInteger y = Mod(4 * Inverse(5));
		BigInteger x = RecoverX(y, 0) ?? throw new InvalidOperationException();
		return
		[
			x,
			y,
			BigInteger.One,
			Mod(x * y)
		];
	}

	private static BigInteger? RecoverX(BigInteger y, int sign)
	{
		if (y >= FieldPrime)
			return null;

		// From −x² + y² = 1 + d·x²·y², x² = (y² − 1)/(d·y² + 1).
		BigInteger xx = Mod((y * y - 1) * Inverse(CurveD * y * y + 1));
		if (xx.IsZero)
		{
			return sign == 0 ? BigInteger.Zero : null;
		}

		// Since p ≡ 5 mod 8, this power is a square root of xx or of −xx; multiplying by √−1 fixes
		// the second case, and if neither squares back, y is not on the curve.
		BigInteger bigInteger = BigInteger.ModPow(xx, (FieldPrime + 3) / 8, FieldPrime);
		if (!Mod(bigInteger * bigInteger - xx).IsZero)
			bigInteger = Mod(bigInteger * SqrtMinusOne);

		if (!Mod(bigInteger * bigInteger - xx).IsZero)
			return null;

		// sign selects x's parity; the other root is p − x.
		if ((int)(bigInteger & 1) != sign)
			bigInteger = FieldPrime - bigInteger;

		return bigInteger;
	}

	private static BigInteger[] AddPoints(BigInteger[] p, BigInteger[] q)
	{
		// Unified addition for a = −1, so it also doubles.
		BigInteger bigInteger = Mod((p[1] - p[0]) * (q[1] - q[0]));
		BigInteger bigInteger2 = Mod((p[1] + p[0]) * (q[1] + q[0]));
		BigInteger bigInteger3 = Mod(2 * p[3] * q[3] * CurveD);
		BigInteger bigInteger4 = Mod(2 * p[2] * q[2]);
		BigInteger bigInteger5 = bigInteger2 - bigInteger;
		BigInteger bigInteger6 = bigInteger4 - bigInteger3;
		BigInteger bigInteger7 = bigInteger4 + bigInteger3;
		BigInteger bigInteger8 = bigInteger2 + bigInteger;
		return
		[
			Mod(bigInteger5 * bigInteger6),
			Mod(bigInteger7 * bigInteger8),
			Mod(bigInteger6 * bigInteger7),
			Mod(bigInteger5 * bigInteger8)
		];
	}

	private static BigInteger[] ScalarMultiply(BigInteger scalar, BigInteger[] point)
	{
		// Starts at the identity (0, 1, 1, 0) and adds the doubled point for each set bit; scalar
		// 5 (binary 101) adds P and 4P.
		BigInteger[] array = [
			BigInteger.Zero,
			BigInteger.One,
			BigInteger.One,
			BigInteger.Zero
		];
		while (scalar.Sign > 0)
		{
			if (!scalar.IsEven)
				array = AddPoints(array, point);

			point = AddPoints(point, point);

			scalar >>= 1;
		}

		return array;
	}

	private static bool PointsEqual(BigInteger[] p, BigInteger[] q)
	{
		// Cross-multiplying compares X/Z and Y/Z, so equal points with different Z still match.
		if (Mod(p[0] * q[2] - q[0] * p[2]).IsZero)
		{
			return Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
		}

		return false;
	}

	private static BigInteger[]? DecodePoint(ReadOnlySpan<byte> data)
	{
		if (data.Length != 32)
			return null;

		BigInteger bigInteger = new(data, isUnsigned: true);
		// Bit 255 holds x's parity; the low 255 bits are y.
		int sign = (int)(bigInteger >> 255);
		bigInteger &= (BigInteger.One << 255) - 1;
		BigInteger? num = RecoverX(bigInteger, sign);
		if (num == null)
			return null;

		return
		[
			num.Value,
			bigInteger,
			BigInteger.One,
			Mod(num.Value * bigInteger)
		];
	}

	public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
	{
		try
		{
			if (publicKey == null || signature == null || message == null)
				return false;

			if (publicKey.Length != 32 || signature.Length != 64)
				return false;

			BigInteger[]? array = DecodePoint(publicKey);
			if (array == null)
				return false;

			BigInteger[]? array2 = DecodePoint(signature.AsSpan(0, 32));
			if (array2 == null)
				return false;

			BigInteger bigInteger = new(signature.AsSpan(32, 32), isUnsigned: true);
			if (bigInteger >= GroupOrder)
				return false;

			byte[] array3 = new byte[64 + message.Length];
			Buffer.BlockCopy(signature, 0, array3, 0, 32);
			Buffer.BlockCopy(publicKey, 0, array3, 32, 32);
			Buffer.BlockCopy(message, 0, array3, 64, message.Length);
			// h = SHA-512(R ‖ A ‖ M) read little-endian and reduced modulo the group order.
			BigInteger hash = new BigInteger(SHA512.HashData(array3), isUnsigned: true) % GroupOrder;
			return PointsEqual(ScalarMultiply(bigInteger, BasePoint), AddPoints(array2, ScalarMultiply(hash, array)));
		}
		catch (Exception)
		{
			return false;
		}
	}

	public static bool VerifyEncoded(byte[] message, string encodedSignature)
	{
		try
		{
			byte[] publicKeyBytes = Convert.FromBase64String(StringTable.By());
			byte[] signature = Convert.FromBase64String(encodedSignature);
			return Verify(publicKeyBytes, message, signature);
		}
		catch (FormatException)
		{
			// Malformed Base64 yields false instead of throwing.
			return false;
		}
	}
}
