/*
 * Defines byte-level protect and unprotect operations for unlock material.
 */
using System;

namespace NorraVio.Infrastructure.Entitlements;
public interface IUnlockMaterialProtector { byte[] Protect(ReadOnlySpan<byte> value); byte[] Unprotect(ReadOnlySpan<byte> value); }
