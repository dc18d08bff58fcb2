/*
 * Bridges WebAuthn requests to the Windows webauthn.dll API, producing either a passkey
 * registration or an assertion. CreateProof validates a deserialized options map, requires the
 * relying party to be "localhost", builds clientDataJSON, and copies every string, byte array and
 * struct list into unmanaged memory owned by one NativeMemory scope. It then hands off to Register
 * or Assert, which call the native API, copy the returned buffers out as base64url strings, free
 * the native result, and wrap them through Envelope. Malformed options throw through
 * InvalidOptions, and Check turns failing HRESULTs into exceptions.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyteRel.Native
{
    public static class WindowsPasskeys
    {
        /// <summary>
        /// True only when webauthn.dll loads and reports API version 1 or higher; a missing DLL,
        /// missing export or wrong-bitness image yields false instead of an exception.
        /// </summary>
        public static bool IsSupported
        {
            get
            {
                try
                {
                    return WebAuthNGetApiVersionNumber() >= 1;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
                catch (BadImageFormatException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Every import is limited to System32 by DefaultDllImportSearchPaths, so webauthn.dll is
        /// not picked up from the application directory or PATH.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("webauthn.dll", ExactSpelling = true)]
        private static extern uint WebAuthNGetApiVersionNumber();

        /// <summary>
        /// CharSet.Unicode marshals the relying-party argument as UTF-16, matching the wide strings
        /// NativeMemory.String allocates for struct fields.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("webauthn.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WebAuthNAuthenticatorGetAssertion(
            IntPtr owner, string rp, ref ClientData data, ref GetOptions options, out IntPtr result);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("webauthn.dll", ExactSpelling = true)]
        private static extern int WebAuthNAuthenticatorMakeCredential(
            IntPtr owner, ref RpEntity rp, ref UserEntity user, ref NativeList algorithms,
            ref ClientData data, ref MakeOptions options, out IntPtr result);

        /// <summary>
        /// The two free functions release the result blocks written by MakeCredential and
        /// GetAssertion; Register and Assert call them in finally blocks after copying data out.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("webauthn.dll", ExactSpelling = true)]
        private static extern void WebAuthNFreeCredentialAttestation(IntPtr value);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("webauthn.dll", ExactSpelling = true)]
        private static extern void WebAuthNFreeAssertion(IntPtr value);

        /// <summary>
        /// Returns a pointer to a native UTF-16 error name; Check reads it with PtrToStringUni and
        /// does not free it.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("webauthn.dll", ExactSpelling = true)]
        private static extern IntPtr WebAuthNGetErrorName(int error);

        /// <summary>
        /// Registration reads the relying-party id from options.rp.id, an assertion from
        /// options.rpId; either must be exactly "localhost", so a mismatch throws before any native
        /// memory is allocated.
        /// </summary>
        internal static object CreateProof(
            IntPtr owner, bool register, string origin, System.Collections.Generic.IDictionary<string, object> options)
        {
            // ObjectField throws if rp is absent during registration; in the assertion path rp
            // stays null and is never read.
            var rp = register ? ObjectField(options, "rp") : null;
            var relyingParty = Text(register ? rp : options, register ? "id" : "rpId");
            if (relyingParty != "localhost")
            {
                throw new InvalidOperationException("La clé demandée ne correspond pas au cabinet local.");
            }

            // The challenge string is kept as received and must decode to at least 16 bytes; for
            // example a 22-character base64url value decodes to exactly 16.
            var challenge = Text(options, "challenge");
            if (Decode(challenge).Length < 16)
            {
                throw InvalidOptions();
            }
            // The same JSON byte array is handed to Windows and later returned as clientDataJSON,
            // so the caller receives exactly the bytes passed for SHA-256 hashing.
            var clientData = System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer()
                .Serialize(new
                {
                    type = register ? "webauthn.create" : "webauthn.get",
                    challenge,
                    origin,
                    crossOrigin = false
                }));

            // All unmanaged blocks below live until this using block ends, which is after Register
            // or Assert returns, so every pointer inside the native structs stays valid through
            // the native call.
            using (var memory = new NativeMemory())
            {
                var data = new ClientData
                {
                    Version = 1,
                    Length = clientData.Length,
                    Bytes = memory.Bytes(clientData),
                    HashAlgorithm = memory.String("SHA-256")
                };
                // Timeout is clamped to 1000..120000 ms and defaults to 60000 when absent: 500
                // becomes 1000 and 300000 becomes 120000. A present value that is not an int
                // throws.
                int timeout = Math.Min(120000, Math.Max(1000, Number(options, "timeout", 60000)));

                // One native "public-key" string is shared as the Type of every credential and
                // algorithm entry.
                IntPtr publicKey = memory.String("public-key");
                // Registration turns excludeCredentials into ids to refuse; an assertion turns
                // allowCredentials into ids that may answer. An absent or null field gives an
                // empty list, which Array marshals as a zero count with a null pointer.
                var credentials = CredentialIds(options, register ? "excludeCredentials" : "allowCredentials")
                    .Select(id => new Credential { Version = 1, Length = id.Length, Id = memory.Bytes(id), Type = publicKey })
                    .ToArray();
                NativeList list = memory.Array(credentials);
                return register
                    ? Register(owner, options, rp, clientData, ref data, memory, publicKey, list, timeout)
                    : Assert(owner, options, clientData, ref data, list, timeout);
            }
        }

        /// <summary>
        /// Builds relying-party, user and algorithm structs from the options and calls
        /// MakeCredential; the credential id and attestation object are copied into managed arrays
        /// before the finally block frees the native result.
        /// </summary>
        private static object Register(
            IntPtr owner, System.Collections.Generic.IDictionary<string, object> options,
            System.Collections.Generic.IDictionary<string, object> rp, byte[] bytes,
            ref ClientData data, NativeMemory memory, IntPtr publicKey, NativeList list, int timeout)
        {
            var user = ObjectField(options, "user");
            // Decode rejects an empty user id, and anything longer than 64 bytes is refused here.
            var userId = Decode(Text(user, "id"));
            if (userId.Length > 64)
            {
                throw InvalidOptions();
            }
            // The relying-party id is written as the literal "localhost" that CreateProof already
            // required; only the name comes from options, and Icon stays zero.
            var r = new RpEntity
            {
                Version = 1,
                Id = memory.String("localhost"),
                Name = memory.String(Text(rp, "name"))
            };
            var u = new UserEntity
            {
                Version = 1,
                Length = userId.Length,
                Id = memory.Bytes(userId),
                Name = memory.String(Text(user, "name")),
                DisplayName = memory.String(Text(user, "displayName"))
            };
            // Only pubKeyCredParams entries of type "public-key" are kept; a missing alg becomes 0
            // and a non-int alg throws. If none remain, registration is refused.
            var algorithms = Objects(options, "pubKeyCredParams")
                .Where(p => Text(p, "type") == "public-key")
                .Select(p => new Algorithm { Version = 1, Type = publicKey, Id = Number(p, "alg", 0) })
                .ToArray();
            if (algorithms.Length == 0)
            {
                throw InvalidOptions();
            }
            NativeList a = memory.Array(algorithms);
            var selection = ObjectField(options, "authenticatorSelection");
            // authenticatorSelection must be present, since ObjectField throws otherwise; its
            // attachment maps "" to 0, "platform" to 1 and "cross-platform" to 2, and any other
            // text throws.
            string attachment = Text(selection, "authenticatorAttachment");
            if (attachment != "" && attachment != "platform" && attachment != "cross-platform")
            {
                throw InvalidOptions();
            }
            // Only an empty or "none" attestation preference is accepted.
            string attestation = Text(options, "attestation");
            if (attestation != "" && attestation != "none")
            {
                throw InvalidOptions();
            }
            // Resident key, verification and attestation are fixed values, independent of
            // authenticatorSelection beyond attachment, and Extensions and Flags stay zero.
            // Verification 1 is the same value Assert uses for "required".
            var make = new MakeOptions
            {
                Version = 1,
                Timeout = timeout,
                Exclude = list,
                Attachment = attachment == "platform" ? 1 : attachment == "cross-platform" ? 2 : 0,
                RequireResidentKey = 1,
                Verification = 1,
                Attestation = 1
            };
            // result starts at zero so the finally block frees only a block the native call
            // actually produced.
            IntPtr result = IntPtr.Zero;
            try
            {
                Check(WebAuthNAuthenticatorMakeCredential(owner, ref r, ref u, ref a, ref data, ref make, out result));
                // ReadBytes throws on a null pointer, a non-positive length or more than 1 MiB, so
                // an empty credential id or attestation object fails instead of returning blank
                // fields.
                var attestation2 = Read<Attestation>(result);
                return Envelope(
                    ReadBytes(attestation2.CredentialId, attestation2.CredentialIdLength),
                    new
                    {
                        clientDataJSON = Encode(bytes),
                        attestationObject = Encode(ReadBytes(attestation2.ObjectBytes, attestation2.ObjectLength))
                    });
            }
            finally
            {
                if (result != IntPtr.Zero)
                {
                    WebAuthNFreeCredentialAttestation(result);
                }
            }
        }

        /// <summary>
        /// Maps userVerification to the native value and calls GetAssertion for "localhost" with
        /// the allow list, then copies authenticator data, signature and optional user handle out
        /// before freeing the native result.
        /// </summary>
        private static object Assert(
            IntPtr owner, System.Collections.Generic.IDictionary<string, object> options,
            byte[] bytes, ref ClientData data, NativeList credentials, int timeout)
        {
            string user = Text(options, "userVerification");
            int verification;
            // Worked mapping: "required" gives 1, empty or "preferred" gives 2, "discouraged"
            // gives 3, and any other text throws.
            switch (user)
            {
                case "required": verification = 1; break;
                case "":
                case "preferred": verification = 2; break;
                case "discouraged": verification = 3; break;
                default: throw InvalidOptions();
            }
            // Attachment, Extensions and Flags keep their zero defaults, and an empty allow list
            // goes through as a zero count.
            var get = new GetOptions
            {
                Version = 1,
                Timeout = timeout,
                Allow = credentials,
                Verification = verification
            };
            IntPtr result = IntPtr.Zero;
            try
            {
                Check(WebAuthNAuthenticatorGetAssertion(owner, "localhost", ref data, ref get, out result));
                var assertion = Read<Assertion>(result);
                // userHandle is null when the authenticator returns none; the length test comes
                // first because ReadBytes rejects a zero count.
                return Envelope(
                    ReadBytes(assertion.Credential.Id, assertion.Credential.Length),
                    new
                    {
                        clientDataJSON = Encode(bytes),
                        authenticatorData = Encode(ReadBytes(assertion.AuthData, assertion.AuthLength)),
                        signature = Encode(ReadBytes(assertion.Signature, assertion.SignatureLength)),
                        userHandle = assertion.UserLength == 0 ? null : Encode(ReadBytes(assertion.User, assertion.UserLength))
                    });
            }
            finally
            {
                if (result != IntPtr.Zero)
                {
                    WebAuthNFreeAssertion(result);
                }
            }
        }

        /// <summary>
        /// Wraps a response in the public-key credential shape: id and rawId carry the same
        /// base64url credential id, and clientExtensionResults is an empty object.
        /// </summary>
        private static object Envelope(byte[] credential, object response)
        {
            string id = Encode(credential);
            return new
            {
                id,
                rawId = id,
                type = "public-key",
                clientExtensionResults = new System.Collections.Generic.Dictionary<string, object>(),
                response
            };
        }

        /// <summary>
        /// Each entry must be an object of type "public-key" with a non-empty base64url id, and the
        /// first bad entry aborts the whole list. Objects is lazy, so these checks run inside
        /// ToArray.
        /// </summary>
        internal static byte[][] CredentialIds(System.Collections.Generic.IDictionary<string, object> options, string field)
        {
            return Objects(options, field)
                .Select(item =>
                {
                    if (Text(item, "type") != "public-key")
                    {
                        throw InvalidOptions();
                    }
                    return Decode(Text(item, "id"));
                })
                .ToArray();
        }

        /// <summary>
        /// Yields nothing for a missing or null key, and throws for a value that is not object[],
        /// more than 1024 items or any non-dictionary item. Being an iterator, it throws only when
        /// enumeration reaches the bad input, not at call time.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.IDictionary<string, object>> Objects(
            System.Collections.Generic.IDictionary<string, object> map, string key)
        {
            object value;
            if (!map.TryGetValue(key, out value) || value == null)
            {
                yield break;
            }
            var array = value as object[];
            if (array == null || array.Length > 1024)
            {
                throw InvalidOptions();
            }
            foreach (var item in array)
            {
                var obj = item as System.Collections.Generic.IDictionary<string, object>;
                if (obj == null)
                {
                    throw InvalidOptions();
                }
                yield return obj;
            }
        }

        /// <summary>
        /// Returns a nested object, throwing when the key is absent or its value is not a
        /// dictionary.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, object> ObjectField(
            System.Collections.Generic.IDictionary<string, object> map, string key)
        {
            object value;
            var result = map.TryGetValue(key, out value) ? value as System.Collections.Generic.IDictionary<string, object> : null;
            if (result == null)
            {
                throw InvalidOptions();
            }
            return result;
        }

        /// <summary>
        /// Returns "" for a missing key and for any non-string value, so callers compare against ""
        /// instead of checking for null.
        /// </summary>
        private static string Text(System.Collections.Generic.IDictionary<string, object> map, string key)
        {
            object value;
            return map.TryGetValue(key, out value) ? value as string ?? "" : "";
        }

        /// <summary>
        /// A missing key returns fallback; a present value must already be a boxed int, so a long,
        /// a double or null throws.
        /// </summary>
        private static int Number(System.Collections.Generic.IDictionary<string, object> map, string key, int fallback)
        {
            object value;
            if (!map.TryGetValue(key, out value))
            {
                return fallback;
            }
            if (!(value is int))
            {
                throw InvalidOptions();
            }
            return (int)value;
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores padding to a multiple of four: a
        /// 22-character value pads to 24 with two '='. Empty input, more than 16384 characters, or
        /// a length base64 cannot represent all throw through InvalidOptions.
        /// </summary>
        private static byte[] Decode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 16384)
            {
                throw InvalidOptions();
            }
            try
            {
                string unpadded = value.Replace('-', '+').Replace('_', '/');
                return Convert.FromBase64String(unpadded.PadRight((unpadded.Length + 3) / 4 * 4, '='));
            }
            catch (FormatException)
            {
                throw InvalidOptions();
            }
        }

        /// <summary>
        /// Inverse of Decode: 16 bytes give 24 base64 characters ending in "==", trimmed to 22
        /// URL-safe characters.
        /// </summary>
        private static string Encode(byte[] value)
        {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// One shared exception for every malformed option or native buffer, so callers see a
        /// single message for all validation failures.
        /// </summary>
        private static InvalidOperationException InvalidOptions()
        {
            return new InvalidOperationException("Paramètres de clé d’accès invalides.");
        }

        /// <summary>
        /// Copies count bytes from native memory into a new array; a zero pointer, a count of zero
        /// or less, or more than 1048576 bytes throws.
        /// </summary>
        private static byte[] ReadBytes(IntPtr pointer, int count)
        {
            if (pointer == IntPtr.Zero || count <= 0 || count > 1048576)
            {
                throw InvalidOptions();
            }
            var result = new byte[count];
            Marshal.Copy(pointer, result, 0, count);
            return result;
        }

        /// <summary>
        /// Marshals a native result struct by value; a zero address throws instead of being
        /// dereferenced.
        /// </summary>
        private static T Read<T>(IntPtr address) where T : struct
        {
            if (address == IntPtr.Zero)
            {
                throw InvalidOptions();
            }
            return (T)Marshal.PtrToStructure(address, typeof(T));
        }

        /// <summary>
        /// Negative HRESULTs are failures. The two listed codes become OperationCanceledException;
        /// otherwise the native error name decides, with "InvalidStateError" getting the
        /// already-registered message and every other failure a generic one.
        /// </summary>
        private static void Check(int hr)
        {
            if (hr >= 0)
            {
                return;
            }
            if (hr == unchecked((int)0x800704C7) || hr == unchecked((int)0x80090036))
            {
                throw new OperationCanceledException("Utilisation de la clé annulée.");
            }
            var name = Marshal.PtrToStringUni(WebAuthNGetErrorName(hr));
            if (name == "InvalidStateError")
            {
                throw new InvalidOperationException("Cette clé est déjà enregistrée.");
            }
            throw new InvalidOperationException("Windows n’a pas pu utiliser la clé d’accès. Vérifiez-la et réessayez.");
        }

        /// <summary>
        /// Owns every HGlobal block handed to the native structs. Each allocation is recorded as it
        /// is made, and Dispose frees them all together, so no pointer may be used after the using
        /// block in CreateProof.
        /// </summary>
        private sealed class NativeMemory : IDisposable
        {
            private readonly System.Collections.Generic.List<IntPtr> pointers = new System.Collections.Generic.List<IntPtr>();
            public IntPtr String(string value)
            {
                // StringToHGlobalUni writes a null-terminated UTF-16 copy of the text.
                IntPtr pointer = Marshal.StringToHGlobalUni(value);
                pointers.Add(pointer);
                return pointer;
            }

            public IntPtr Bytes(byte[] value)
            {
                // The pointer is recorded before the copy, so Dispose still frees it if the copy
                // fails.
                IntPtr pointer = Marshal.AllocHGlobal(value.Length);
                pointers.Add(pointer);
                Marshal.Copy(value, 0, pointer, value.Length);
                return pointer;
            }

            /// <summary>
            /// Lays the structs out contiguously and returns their count and base address; an empty
            /// array gives default(NativeList). Example: three Credential entries on 64-bit take 3
            /// × 24 = 72 bytes, and checked arithmetic throws OverflowException rather than
            /// allocating a wrapped size.
            /// </summary>
            public NativeList Array<T>(T[] values) where T : struct
            {
                if (values.Length == 0)
                {
                    return default(NativeList);
                }
                int size = Marshal.SizeOf(typeof(T));
                IntPtr pointer = Marshal.AllocHGlobal(checked(values.Length * size));
                pointers.Add(pointer);
                for (int i = 0; i < values.Length; i++)
                {
                    // The false argument skips freeing old contents, since the block was just
                    // allocated.
                    Marshal.StructureToPtr(values[i], IntPtr.Add(pointer, i * size), false);
                }
                return new NativeList { Count = values.Length, Items = pointer };
            }

            public void Dispose()
            {
                foreach (var pointer in pointers)
                {
                    Marshal.FreeHGlobal(pointer);
                }
            }
        }

        /// <summary>
        /// Field order fixes the native layout, so fields must not be reordered; Bytes points at
        /// the clientDataJSON bytes and HashAlgorithm at a UTF-16 "SHA-256".
        /// </summary>
        private struct ClientData
        {
            public int Version;
            public int Length;
            public IntPtr Bytes;
            public IntPtr HashAlgorithm;
        }

        private struct RpEntity
        {
            public int Version;
            public IntPtr Id;
            public IntPtr Name;
            public IntPtr Icon;
        }

        private struct UserEntity
        {
            public int Version;
            public int Length;
            public IntPtr Id;
            public IntPtr Name;
            public IntPtr Icon;
            public IntPtr DisplayName;
        }

        private struct Algorithm
        {
            public int Version;
            public IntPtr Type;
            public int Id;
        }

        private struct Credential
        {
            public int Version;
            public int Length;
            public IntPtr Id;
            public IntPtr Type;
        }

        /// <summary>
        /// Count and pointer pair used for every native list; a zero count with a null pointer
        /// stands for an empty list.
        /// </summary>
        private struct NativeList
        {
            public int Count;
            public IntPtr Items;
        }

        private struct MakeOptions
        {
            public int Version;
            public int Timeout;
            public NativeList Exclude;
            public NativeList Extensions;
            public int Attachment;
            public int RequireResidentKey;
            public int Verification;
            public int Attestation;
            public int Flags;
        }

        private struct GetOptions
        {
            public int Version;
            public int Timeout;
            public NativeList Allow;
            public NativeList Extensions;
            public int Attachment;
            public int Verification;
            public int Flags;
        }

        /// <summary>
        /// Read from the native attestation result; only CredentialId and ObjectBytes with their
        /// lengths are used, and the other fields keep the later offsets in place.
        /// </summary>
        private struct Attestation
        {
            public int Version;
            public IntPtr Format;
            public int AuthLength;
            public IntPtr AuthData;
            public int EncodedLength;
            public IntPtr Encoded;
            public int DecodeType;
            public IntPtr Decoded;
            public int ObjectLength;
            public IntPtr ObjectBytes;
            public int CredentialIdLength;
            public IntPtr CredentialId;
        }

        /// <summary>
        /// Read from the native assertion result; Credential is embedded by value, so its Id and
        /// Length come straight from this block.
        /// </summary>
        private struct Assertion
        {
            public int Version;
            public int AuthLength;
            public IntPtr AuthData;
            public int SignatureLength;
            public IntPtr Signature;
            public Credential Credential;
            public int UserLength;
            public IntPtr User;
        }
    }
}
