/*
 * Builds and sends the TPM CMK ordinals (create key, create ticket, create blob, convert
 * migration), and runs local checks on key structures before a load or a create. Each CMK
 * operation is a chain of overloads. The outer ones fill in defaults: the SRK as parent, a random
 * usage secret, sizes taken from array lengths, parent auth from LoadedKeys, and a newly opened
 * OIAP or OSAP session. They then pass down to an inner overload. That inner overload fills a
 * request object, chooses how to send it by session type, and copies outputs only when the return
 * code is zero. The session choices read shared state: the Osap flag, the remote and migration
 * settings in _tpmConfig, and TpmPipe.Ip.
 */
using System;
using System.Collections.Generic;
using TpmOrdinals.DataStructure;
using TpmOrdinals.DataType;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;
using TPMConfig;

namespace TpmUtils
{
    public partial class TpmStorage : TpmUtils
    {
        /// <summary>
        /// Supplies the parent's usage secret from LoadedKeys when the parent handle is tracked
        /// there, and null otherwise. The (byte[]) cast makes that null bind to a byte[] parameter.
        /// The explicit authHandle must already name an open session.
        /// </summary>
        public uint CMK_CreateKey(uint parentHandle, TPM_AUTHDATA dataUsageAuth, TPM_KEY12 keyInfo,
            TPM_DIGEST migrationAuthorityApproval, TPM_DIGEST migrationAuthorityDigest, uint authHandle)
        {
            return LoadedKeys.ContainsKey(parentHandle)
                ? CMK_CreateKey(parentHandle, dataUsageAuth, keyInfo, migrationAuthorityApproval,
                    migrationAuthorityDigest, authHandle, LoadedKeys[parentHandle].DataUsageAuth)
                : CMK_CreateKey(parentHandle, dataUsageAuth, keyInfo, migrationAuthorityApproval,
                    migrationAuthorityDigest, authHandle, (byte[])null);
        }

        /// <summary>
        /// Always opens an OSAP-style session, whatever the Osap flag says, and then calls the
        /// overload above with the new handle. A non-SRK parent must be present in LoadedKeys,
        /// because its DataUsageAuth is read by indexer. The initial uint.MaxValue is replaced on
        /// every branch.
        /// </summary>
        public uint CMK_CreateKey(uint parentHandle, TPM_AUTHDATA dataUsageAuth, TPM_KEY12 keyInfo,
            TPM_DIGEST migrationAuthorityApproval, TPM_DIGEST migrationAuthorityDigest,
            params ushort[] adipEncryptionScheme)
        {
            var authHandle = uint.MaxValue;
            if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK)
            {
                authHandle = _tpmSession.CreateOSAPKeyHandle(LoadedKeys[parentHandle].DataUsageAuth, parentHandle,
                    adipEncryptionScheme);
            }
            else
            {
                // For an SRK parent, a coin flip picks either a key-handle OSAP session on the SRK
                // handle or a dedicated SRK OSAP session, so repeated runs exercise both session
                // kinds.
                if (TpmGeneral.GenerateRandomBoolean())
                {
                    // SrkAuthData from the migration settings is used only when the session is
                    // remote, a migration IP is configured, and the pipe is connected to that IP.
                    // Otherwise the session helper's default SRK secret is used.
                    if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote &&
                        _tpmConfig.ConfMigration.IpAddress != null &&
                        TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress)
                        authHandle = _tpmSession.CreateOSAPKeyHandle(_tpmConfig.ConfMigration.SrkAuthData,
                            parentHandle, adipEncryptionScheme);
                    else
                        authHandle = _tpmSession.CreateOSAPKeyHandle(parentHandle, adipEncryptionScheme);
                }
                else
                {
                    if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote &&
                        _tpmConfig.ConfMigration.IpAddress != null &&
                        TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress)
                        authHandle = _tpmSession.CreateOSAPSrk(_tpmConfig.ConfMigration.SrkAuthData,
                            adipEncryptionScheme);
                    else
                        authHandle = _tpmSession.CreateOSAPSrk(adipEncryptionScheme);
                }
            }
            return CMK_CreateKey(parentHandle, dataUsageAuth, keyInfo, migrationAuthorityApproval,
                migrationAuthorityDigest, authHandle);
        }

        /// <summary>
        /// Fills the AuthData buffer of a fresh TPM_AUTHDATA with random bytes, which become the
        /// new key's usage secret. This overload returns only the TPM result code, so the secret is
        /// not handed back to the caller here.
        /// </summary>
        public uint CMK_CreateKey(uint parentHandle, TPM_KEY12 keyInfo, TPM_DIGEST migrationAuthorityApproval,
            TPM_DIGEST migrationAuthorityDigest, params ushort[] adipEncryptionScheme)
        {
            var dataUsageAuth = new TPM_AUTHDATA();
            Rng.NextBytes(dataUsageAuth.AuthData);
            return CMK_CreateKey(parentHandle, dataUsageAuth, keyInfo, migrationAuthorityApproval,
                migrationAuthorityDigest, adipEncryptionScheme);
        }


        /// <summary>
        /// Defaults the parent to the SRK handle and continues through the random-secret overload.
        /// </summary>
        public uint CMK_CreateKey(TPM_KEY12 keyInfo, TPM_DIGEST migrationAuthorityApproval,
            TPM_DIGEST migrationAuthorityDigest, params ushort[] adipEncryptionScheme)
        {
            var parentHandle = (uint)TPM_KEY_HANDLES.TPM_KH_SRK;
            return CMK_CreateKey(parentHandle, keyInfo, migrationAuthorityApproval, migrationAuthorityDigest,
                adipEncryptionScheme);
        }

        /// <summary>
        /// Fills the ticket request and sends it. For an OSAP or DSAP handle the session already
        /// carries the shared secret, so ownerAuthData is not passed. Any other handle is sent with
        /// ownerAuthData for the authorization. sigTicket stays null unless the return code is
        /// zero.
        /// </summary>
        public uint CMK_CreateTicket(TPM_PUBKEY verificationKey, TPM_DIGEST signedData, uint signatureValueSize,
            byte[] signatureValue, uint authHandle, byte[] ownerAuthData, out TPM_DIGEST sigTicket)
        {
            var req = new TPM_CMK_CreateTicketReq();
            var resp = new TPM_CMK_CreateTicketResp();
            sigTicket = null;

            req.VerificationKey = verificationKey;
            req.SignatureValueSize = signatureValueSize;
            req.SignatureValue = signatureValue;
            req.SignedData = signedData;

            if (_tpmSession.IsOSAPSession(authHandle) || _tpmSession.IsDSAPSession(authHandle))
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            else
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle, ownerAuthData);

            if (resp.ReturnCode == 0) sigTicket = resp.SigTicket;

            return resp.ReturnCode;
        }

        /// <summary>
        /// Derives the signature size from the array, and a null signature gives size 0. For
        /// example, a 256-byte signature is sent with SignatureValueSize 256.
        /// </summary>
        public uint CMK_CreateTicket(TPM_PUBKEY verificationKey, TPM_DIGEST signedData, byte[] signatureValue,
            uint authHandle, byte[] ownerAuthData, out TPM_DIGEST sigTicket)
        {
            uint sigSize = 0;
            if (signatureValue != null)
                sigSize = (uint)signatureValue.Length;
            return CMK_CreateTicket(verificationKey, signedData, sigSize, signatureValue, authHandle, ownerAuthData,
                out sigTicket);
        }

        /// <summary>
        /// Uses the admin owner secret from configuration. That secret only takes effect when the
        /// handle is not an OSAP or DSAP session.
        /// </summary>
        public uint CMK_CreateTicket(TPM_PUBKEY verificationKey, TPM_DIGEST signedData, byte[] signatureValue,
            uint authHandle, out TPM_DIGEST sigTicket)
        {
            return CMK_CreateTicket(verificationKey, signedData, signatureValue, authHandle,
                _tpmConfig.ConfAdmin.OwnerAuthData, out sigTicket);
        }
        /// <summary>
        /// With Osap set, opens an owner OSAP session, using the migration owner secret under the
        /// same remote and migration-IP match used for the SRK. Otherwise it opens an OIAP session,
        /// and the admin owner secret from the overload above authorizes the command.
        /// </summary>
        public uint CMK_CreateTicket(TPM_PUBKEY verificationKey, TPM_DIGEST signedData, byte[] signatureValue,
             out TPM_DIGEST sigTicket, params ushort[] adipEncryptionScheme)
        {
            var authHandle=uint.MaxValue;
            if (Osap)
            {
                if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote &&
                    _tpmConfig.ConfMigration.IpAddress != null &&
                    TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress)
                    authHandle = _tpmSession.CreateOSAPOwner(_tpmConfig.ConfMigration.OwnerAuthData, adipEncryptionScheme);
                else
                    authHandle = _tpmSession.CreateOSAPOwner(adipEncryptionScheme);
            }
            else authHandle = _tpmSession.CreateOIAP();
            return CMK_CreateTicket(verificationKey, signedData, signatureValue, authHandle, out sigTicket);
        }

        /// <summary>
        /// Innermost blob overload: every size is sent exactly as given, with no check against the
        /// array lengths. This lets callers send mismatched sizes. random and outData are set only
        /// when the return code is zero, and stay null on failure.
        /// </summary>
        public uint CMK_CreateBlob(uint parentHandle, ushort migrationType,
            TPM_MIGRATIONKEYAUTH migrationKeyAuth, TPM_DIGEST pubSourceKeyDigest, uint msaListSize, byte[] msaList,
            uint restrictTicketSize, byte[] restrictTicket, uint sigTicketSize, byte[] sigTicket, uint encDataSize,
            byte[] encData, uint parentAuthHandle, byte[] parentAuthData, out byte[] random, out byte[] outData)
        {
            var req = new TPM_CMK_CreateBlobReq();
            var resp = new TPM_CMK_CreateBlobResp();
            random = null;
            outData = null;

            req.ParentHandle = parentHandle;
            req.MigrationType = migrationType;
            req.MigrationKeyAuth = migrationKeyAuth;
            req.PubSourceKeyDigest = pubSourceKeyDigest;
            req.MsaList = msaList;
            req.MsaListSize = msaListSize;
            req.RestrictTicket = restrictTicket;
            req.RestrictTicketSize = restrictTicketSize;
            req.SigTicket = sigTicket;
            req.SigTicketSize = sigTicketSize;
            req.EncData = encData;
            req.EncDataSize = encDataSize;

            if (_tpmSession.IsOSAPSession(parentAuthHandle) || _tpmSession.IsDSAPSession(parentAuthHandle))
                TpmGeneral.SendTpmOrdinal(req, resp, parentAuthHandle);
            else TpmGeneral.SendTpmOrdinal(req, resp, parentAuthHandle, parentAuthData);

            if (resp.ReturnCode == 0)
            {
                outData = resp.OutData;
                random = resp.Random;
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// Serializes the MSA composite with Pack.ToBuffer and forwards msaListSize unchanged.
        /// </summary>
        public uint CMK_CreateBlob(uint parentHandle, ushort migrationType,
            TPM_MIGRATIONKEYAUTH migrationKeyAuth, TPM_DIGEST pubSourceKeyDigest, uint msaListSize,
            TPM_MSA_COMPOSITE msaList, uint restrictTicketSize, byte[] restrictTicket, uint sigTicketSize,
            byte[] sigTicket, uint encDataSize, byte[] encData, uint parentAuthHandle, byte[] parentAuthData,
            out byte[] random, out byte[] outData)
        {
            return CMK_CreateBlob(parentHandle, migrationType, migrationKeyAuth, pubSourceKeyDigest, msaListSize,
                Pack.ToBuffer(msaList), restrictTicketSize, restrictTicket, sigTicketSize, sigTicket, encDataSize,
                encData, parentAuthHandle, parentAuthData, out random, out outData);
        }

        /// <summary>
        /// Computes every size field. The MSA size comes from Pack.Size of the composite, and each
        /// null array gives size 0. For example, a 20-byte restrictTicket, a null sigTicket and a
        /// 300-byte encData yield sizes 20, 0 and 300.
        /// </summary>
        public uint CMK_CreateBlob(uint parentHandle, ushort migrationType,
            TPM_MIGRATIONKEYAUTH migrationKeyAuth, TPM_DIGEST pubSourceKeyDigest, TPM_MSA_COMPOSITE msaList,
            byte[] restrictTicket, byte[] sigTicket, byte[] encData, uint parentAuthHandle, byte[] parentAuthData,
            out byte[] random, out byte[] outData)
        {
            uint sigSize = 0;
            uint restrictSize = 0;
            uint encSize = 0;
            if (restrictTicket != null)
                restrictSize = (uint)restrictTicket.Length;
            if (sigTicket != null)
                sigSize = (uint)sigTicket.Length;
            if (encData != null)
                encSize = (uint)encData.Length;
            return CMK_CreateBlob(parentHandle, migrationType, migrationKeyAuth, pubSourceKeyDigest, Pack.Size(msaList),
                msaList, restrictSize, restrictTicket, sigSize, sigTicket, encSize, encData, parentAuthHandle,
                parentAuthData, out random, out outData);
        }
        /// <summary>
        /// Takes the parent's usage secret from LoadedKeys when the parent is tracked, and null
        /// otherwise. The secret is only used when the handle turns out not to be an OSAP or DSAP
        /// session.
        /// </summary>
        public uint CMK_CreateBlob(uint parentHandle, ushort migrationType,
            TPM_MIGRATIONKEYAUTH migrationKeyAuth, TPM_DIGEST pubSourceKeyDigest, TPM_MSA_COMPOSITE msaList,
            byte[] restrictTicket, byte[] sigTicket, byte[] encData, uint parentAuthHandle,
            out byte[] random, out byte[] outData)
        {
            if (LoadedKeys.ContainsKey(parentHandle))
                return CMK_CreateBlob(parentHandle, migrationType, migrationKeyAuth, pubSourceKeyDigest, msaList,
                    restrictTicket, sigTicket, encData, parentAuthHandle, LoadedKeys[parentHandle].DataUsageAuth,
                    out random, out outData);
            return CMK_CreateBlob(parentHandle, migrationType, migrationKeyAuth, pubSourceKeyDigest, msaList,
                restrictTicket, sigTicket, encData, parentAuthHandle, (byte[])null, out random, out outData);
        }

        /// <summary>
        /// Opens the session for CreateBlob. With Osap set, a non-SRK parent gets a key-handle OSAP
        /// session from the parent handle alone, and the SRK randomly gets either a key-handle or a
        /// dedicated SRK OSAP session. With Osap clear, the command runs under OIAP.
        /// </summary>
        public uint CMK_CreateBlob(uint parentHandle, ushort migrationType,
            TPM_MIGRATIONKEYAUTH migrationKeyAuth, TPM_DIGEST pubSourceKeyDigest, TPM_MSA_COMPOSITE msaList,
            byte[] restrictTicket, byte[] sigTicket, byte[] encData, out byte[] random, out byte[] outData,
            params ushort[] adipEncryptionScheme)
        {
            var authHandle = uint.MaxValue;
            if (Osap)
            {
                if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK)
                {
                    authHandle = _tpmSession.CreateOSAPKeyHandle(parentHandle, adipEncryptionScheme);
                }
                else
                {
                    if (TpmGeneral.GenerateRandomBoolean())
                        authHandle = _tpmSession.CreateOSAPKeyHandle(parentHandle, adipEncryptionScheme);
                    else
                        authHandle = _tpmSession.CreateOSAPSrk(adipEncryptionScheme);
                }
            }
            else authHandle = _tpmSession.CreateOIAP();
            return CMK_CreateBlob(parentHandle, migrationType, migrationKeyAuth, pubSourceKeyDigest, msaList,
                restrictTicket, sigTicket, encData, authHandle, out random, out outData);
        }

        /// <summary>
        /// Defaults the parent to the SRK handle.
        /// </summary>
        public uint CMK_CreateBlob(ushort migrationType,
            TPM_MIGRATIONKEYAUTH migrationKeyAuth, TPM_DIGEST pubSourceKeyDigest, TPM_MSA_COMPOSITE msaList,
            byte[] restrictTicket, byte[] sigTicket, byte[] encData, out byte[] random, out byte[] outData,
            params ushort[] adipEncryptionScheme)
        {
            var parentHandle = (uint)TPM_KEY_HANDLES.TPM_KH_SRK;
            return CMK_CreateBlob(parentHandle, migrationType, migrationKeyAuth, pubSourceKeyDigest, msaList,
                restrictTicket, sigTicket, encData, out random, out outData, adipEncryptionScheme);
        }

        /// <summary>
        /// Innermost convert overload. On success it returns OutData and looks up migratedKey in
        /// the storage key list; the lookup runs before EncData is overwritten, so it sees the key
        /// as the caller passed it. The caller's migratedKey object is then changed in place to
        /// carry the new EncData. A failed lookup only logs a message, and the TPM return code is
        /// still returned unchanged.
        /// </summary>
        public uint CMK_ConvertMigration(uint parentHandle, TPM_CMK_AUTH restrictTicket, TPM_DIGEST sigTicket,
            TPM_KEY12 migratedKey, uint msaListSize, byte[] msaList, uint randomSize, byte[] random, uint authHandle,
            byte[] parentAuthData, out byte[] outData)
        {
            var req = new TPM_CMK_ConvertMigrationReq();
            var resp = new TPM_CMK_ConvertMigrationResp();
            outData = null;

            req.ParentHandle = parentHandle;
            req.RestrictTicket = restrictTicket;
            req.SigTicket = sigTicket;
            req.MigratedKey = migratedKey;
            req.MsaList = msaList;
            req.MsaListSize = msaListSize;
            req.Random = random;
            req.RandomSize = randomSize;

            if (_tpmSession.IsOSAPSession(authHandle) || _tpmSession.IsDSAPSession(authHandle))
                TpmGeneral.SendTpmOrdinal(req, resp, authHandle);
            else TpmGeneral.SendTpmOrdinal(req, resp, authHandle, parentAuthData);

            if (resp.ReturnCode == 0)
            {
                outData = resp.OutData;
                // FindKeyIndex returns -1 when no entry matches, and -1 is the only value treated
                // as not found.
                var indx = _tpmStorage.FindKeyIndex(migratedKey);
                if (indx != -1)
                {
                    migratedKey.EncData = outData;
                    migratedKey.EncDataSize = (uint)outData.Length;

                    // The key goes to the local storage list when no migration IP is set, when the
                    // migration IP equals the remote IP, or when the session is not remote. Only a
                    // remote session with a different migration IP records it in the migration
                    // settings' list. Either entry reuses the usage and migration secrets of the
                    // matched entry and is tagged TPM_PT_MIGRATE_EXTERNAL.
                    if (_tpmConfig.ConfMigration.IpAddress == null ||
                        _tpmConfig.ConfMigration.IpAddress == _tpmConfig.ConfGeneral.ConfigRemote.IpAddress ||
                        !_tpmConfig.ConfGeneral.ConfigRemote.IsRemote)
                        _tpmStorage.KeyList.Add(new TPMConfig.TpmStorage.KeyHandle(migratedKey,
                            _tpmStorage.KeyList[indx].DataUsageAuth,
                            _tpmStorage.KeyList[indx].DataMigrationAuth,
                            TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE.TPM_PT_MIGRATE_EXTERNAL));
                    else
                        _tpmConfig.ConfMigration.KeyList.Add(new TPMConfig.TpmStorage.KeyHandle(migratedKey,
                            _tpmStorage.KeyList[indx].DataUsageAuth, _tpmStorage.KeyList[indx].DataMigrationAuth,
                            TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE.TPM_PT_MIGRATE_EXTERNAL));
                }
                else
                {
                    _logger.LogMessage("Failed to add the migration key to the storage key", Utils.Message.Severity.Informational);
                }
            }
            return resp.ReturnCode;
        }

        /// <summary>
        /// Serializes the MSA composite to bytes and keeps the caller's msaListSize.
        /// </summary>
        public uint CMK_ConvertMigration(uint parentHandle, TPM_CMK_AUTH restrictTicket, TPM_DIGEST sigTicket,
            TPM_KEY12 migratedKey, uint msaListSize, TPM_MSA_COMPOSITE msaList, uint randomSize, byte[] random,
            uint authHandle, byte[] parentAuthData, out byte[] outData)
        {
            return CMK_ConvertMigration(parentHandle, restrictTicket, sigTicket, migratedKey, msaListSize,
                Pack.ToBuffer(msaList), randomSize, random, authHandle, parentAuthData, out outData);
        }

        /// <summary>
        /// Derives both sizes: the MSA size from Pack.Size, and the random size from the array
        /// length, which is 0 when random is null.
        /// </summary>
        public uint CMK_ConvertMigration(uint parentHandle, TPM_CMK_AUTH restrictTicket, TPM_DIGEST sigTicket,
            TPM_KEY12 migratedKey, TPM_MSA_COMPOSITE msaList, byte[] random, uint authHandle, byte[] parentAuthData,
            out byte[] outData)
        {
            uint randomSize = 0;
            if (random != null)
                randomSize = (uint)random.Length;
            return CMK_ConvertMigration(parentHandle, restrictTicket, sigTicket, migratedKey, Pack.Size(msaList),
                msaList, randomSize, random, authHandle, parentAuthData, out outData);
        }

        /// <summary>
        /// Supplies the parent's usage secret from LoadedKeys when it is tracked, and null
        /// otherwise.
        /// </summary>
        public uint CMK_ConvertMigration(uint parentHandle, TPM_CMK_AUTH restrictTicket, TPM_DIGEST sigTicket,
            TPM_KEY12 migratedKey, TPM_MSA_COMPOSITE msaList, byte[] random, uint authHandle, out byte[] outData)
        {
            if (LoadedKeys.ContainsKey(parentHandle))
                return CMK_ConvertMigration(parentHandle, restrictTicket, sigTicket, migratedKey, msaList, random,
                    authHandle, LoadedKeys[parentHandle].DataUsageAuth, out outData);
            return CMK_ConvertMigration(parentHandle, restrictTicket, sigTicket, migratedKey, msaList, random,
                authHandle, (byte[])null, out outData);
        }

        /// <summary>
        /// Picks the session the same way as CMK_CreateKey, but only when Osap is set. A non-SRK
        /// parent must be in LoadedKeys for its usage secret. The SRK coin flip uses the migration
        /// SRK secret only under the remote and migration-IP match. Without Osap, an OIAP session
        /// is used.
        /// </summary>
        public uint CMK_ConvertMigration(uint parentHandle, TPM_CMK_AUTH restrictTicket, TPM_DIGEST sigTicket,
            TPM_KEY12 migratedKey, TPM_MSA_COMPOSITE msaList, byte[] random, out byte[] outData,
            params ushort[] adipEncryptionScheme)
        {
            var authHandle = uint.MaxValue;
            if (Osap)
            {
                if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK)
                {
                    authHandle = _tpmSession.CreateOSAPKeyHandle(LoadedKeys[parentHandle].DataUsageAuth, parentHandle,
                        adipEncryptionScheme);
                }
                else
                {
                    if (TpmGeneral.GenerateRandomBoolean())
                    {
                        if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote &&
                            _tpmConfig.ConfMigration.IpAddress != null &&
                            TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress)
                            authHandle = _tpmSession.CreateOSAPKeyHandle(_tpmConfig.ConfMigration.SrkAuthData,
                                parentHandle, adipEncryptionScheme);
                        else
                            authHandle = _tpmSession.CreateOSAPKeyHandle(parentHandle, adipEncryptionScheme);
                    }
                    else
                    {
                        if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote &&
                            _tpmConfig.ConfMigration.IpAddress != null &&
                            TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress)
                            authHandle = _tpmSession.CreateOSAPSrk(_tpmConfig.ConfMigration.SrkAuthData,
                                adipEncryptionScheme);
                        else authHandle = _tpmSession.CreateOSAPSrk(adipEncryptionScheme);
                    }
                }
            }
            else authHandle = _tpmSession.CreateOIAP();
            return CMK_ConvertMigration(parentHandle, restrictTicket, sigTicket, migratedKey, msaList, random,
                authHandle, out outData);
        }

        /// <summary>
        /// Runs the usage exercises for one loaded key. The SRK skips the public-key check, and the
        /// other handles all get it. The KeyUsage comparisons are separate ifs, but a key has one
        /// usage value, so at most one of Sign, Legacy, Storage or Bind runs. Identity, migrate and
        /// authchange keys get none of them. Flag checks run only while _startUp is set.
        /// </summary>
        public void KeyUsage(TPM_KEY_GEN key, uint keyHandle, params bool[] isBoundToPcr)
        {

            if (keyHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK)
                PublicKeyUsed(key, keyHandle, isBoundToPcr);
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_SIGNING)
                Sign(key, keyHandle, isBoundToPcr);
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_LEGACY)
                Legacy(key, keyHandle, isBoundToPcr);
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_STORAGE)
                Storage(key, keyHandle, isBoundToPcr);
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_BIND)
                Bind(key, keyHandle, isBoundToPcr);
            if (_startUp)
            {
                KeyFlagUsage(key, keyHandle);
            }
        }

        /// <summary>
        /// Reads the loaded-key report from _tpmAdmin and answers whether kh appears in it. As a
        /// side effect, it removes kh from the LoadedKeys cache whenever the report does not list
        /// it. A report with a zero count returns false without reading the handle list.
        /// </summary>
        public bool IsTpmKeyLoaded(uint kh)
        {
            var lk = _tpmAdmin.GetLoadedKeys;
            if (lk.Loaded == 0)
            {
                if (LoadedKeys.ContainsKey(kh))
                    LoadedKeys.Remove(kh);
                return false;
            }
            var loadedKeys = new List<uint>(lk.Handle);
            if (loadedKeys.Contains(kh)) return true;
            if (LoadedKeys.ContainsKey(kh)) LoadedKeys.Remove(kh);
            return false;
        }

        /// <summary>
        /// Returns the TPM result code of the first failed check, so the order of checks decides
        /// which error a caller sees. A non-SRK parent must be present in _loadedKeys and be a
        /// storage key. The usage upper bound and the scheme range checks rely on the numeric order
        /// of the TPM_KEY_USAGE, TPM_ES and TPM_SS constants. The _wrongEncData and _wrongPubKeyKey
        /// flags force their errors at fixed points in this order.
        /// </summary>
        public uint isValidToLoad(TPM_KEY_GEN key, uint parentHandle)
        {
            var rsaParms = new TPM_RSA_KEY_PARMS();
            if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK &&
              _loadedKeys[parentHandle].Key.KeyUsage != (ushort)TPM_KEY_USAGE.TPM_KEY_STORAGE)
                return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            if (key.KeyUsage > (ushort)TPM_KEY_USAGE.TPM_KEY_MIGRATE)
                return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_IDENTITY) return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            // The decrypt error is reported before the authchange usage check, so an authchange
            // key with _wrongEncData set yields TPM_DECRYPT_ERROR.
            if (_wrongEncData)
                return (uint)TPM_RESULT.TPM_DECRYPT_ERROR;

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_AUTHCHANGE) return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_STORAGE ||
                key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_MIGRATE)
            {
                if (key.AlgorithmParms.EncScheme != (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1 ||
                    key.AlgorithmParms.SigScheme != (ushort)TPM_SS.TPM_SS_NONE
                   )
                    return (uint)TPM_RESULT.TPM_BAD_PARAMETER;
            }

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_LEGACY)
            {
                if (key.AlgorithmParms.EncScheme < (ushort)TPM_ES.TPM_ES_RSAESPKCSv15 ||
                    key.AlgorithmParms.EncScheme > (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1 ||
                    key.AlgorithmParms.SigScheme < (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_SHA1 ||
                    key.AlgorithmParms.SigScheme > (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_DER)
                    return (uint)TPM_RESULT.TPM_BAD_PARAMETER;
            }

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_SIGNING)
            {
                if (key.AlgorithmParms.EncScheme != (ushort)TPM_ES.TPM_ES_NONE ||
                    key.AlgorithmParms.SigScheme < (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_SHA1 ||
                    key.AlgorithmParms.SigScheme > (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_INFO)
                    return (uint)TPM_RESULT.TPM_BAD_PARAMETER;
            }
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_BIND)
            {
                if (key.AlgorithmParms.EncScheme < (ushort)TPM_ES.TPM_ES_RSAESPKCSv15 ||
                    key.AlgorithmParms.EncScheme > (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1 ||
                    key.AlgorithmParms.SigScheme != (ushort)TPM_SS.TPM_SS_NONE)
                    return (uint)TPM_RESULT.TPM_BAD_PARAMETER;
            }

            // Parms must be non-null and its length must equal ParmSize before it is unpacked into
            // TPM_RSA_KEY_PARMS.
            if (key.AlgorithmParms.Parms == null || key.AlgorithmParms.ParmSize == 0 ||
                key.AlgorithmParms.Parms.Length != key.AlgorithmParms.ParmSize)
                return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;
            Pack.ToObject(key.AlgorithmParms.Parms, rsaParms);
            // Storage and migrate keys must be 2048-bit. For example, a bind-style key with an
            // OAEP scheme, no signature scheme and 1024 bits passes as a bind key. The same key
            // marked as storage passes the scheme check but fails here with TPM_BAD_KEY_PROPERTY.
            if ((key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_STORAGE ||
                 key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_MIGRATE) &&
                rsaParms.KeyLength != 2048)
                return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;

            // Requires two primes and ExponentSize 0, meaning the default exponent with no
            // explicit exponent bytes. Any usage allows only 512, 1024 or 2048 bits.
            if (rsaParms.NumPrimes != 2)
                return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;
            if (rsaParms.ExponentSize != 0) return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;
            if (rsaParms.KeyLength != 2048 && rsaParms.KeyLength != 1024 && rsaParms.KeyLength != 512)
                return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;

            if (key.AlgorithmParms.AlgorithmID != (uint)TPM_ALGORITHM_ID.TPM_ALG_RSA)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            if (key.EncDataSize == 0 || key.EncData == null || key.EncData.Length != key.EncDataSize)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            if (key.PubKey.KeyLength == 0 || key.PubKey.Key == null || key.PubKey.KeyLength != key.PubKey.Key.Length)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            if (key.EncData == null || key.EncDataSize == 0 || key.EncData.Length != key.EncDataSize)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            if (_wrongPubKeyKey)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            // An AuthDataUsage of 2 is rejected. Any other value passes this check.
            if (key.AuthDataUsage == 2)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            return (uint)TPM_RESULT.TPM_SUCCESS;
        }

        /// <summary>
        /// Create-time counterpart of the load check, with a different order and different codes. A
        /// storage or migrate scheme mismatch gives TPM_BAD_KEY_PROPERTY here, and a wrong storage
        /// length gives TPM_INVALID_KEYUSAGE. AuthDataUsage 2 is checked first. A non-SRK parent
        /// must be in _loadedKeys. isFIPS adds a ban on legacy keys, keys under 1024 bits and
        /// never-auth keys. Parms is unpacked without a length check.
        /// </summary>
        public uint IsValidToCreate(TPM_KEY_GEN key, uint parentHandle, bool isFIPS)
        {
            var rsaParms = new TPM_RSA_KEY_PARMS();
            if (key.AuthDataUsage == 2)
                return (uint)TPM_RESULT.TPM_BAD_PARAMETER;

            if (key.KeyUsage > (ushort)TPM_KEY_USAGE.TPM_KEY_MIGRATE)
                return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;

            if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK &&
                _loadedKeys[parentHandle].Key.KeyUsage != (ushort)TPM_KEY_USAGE.TPM_KEY_STORAGE)
                return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            // A migratable parent may not hold a non-migratable child. A migratable child under a
            // non-migratable parent passes.
            if (parentHandle != (uint)TPM_KEY_HANDLES.TPM_KH_SRK &&
                System.Convert.ToBoolean(_loadedKeys[parentHandle].Key.KeyFlags & (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE)
                && !System.Convert.ToBoolean(key.KeyFlags & (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATABLE))
                return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_IDENTITY ||
                key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_AUTHCHANGE)
                return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            Pack.ToObject(key.AlgorithmParms.Parms, rsaParms);
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_STORAGE ||
                key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_MIGRATE)
            {
                if (key.AlgorithmParms.EncScheme != (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1 ||
                    key.AlgorithmParms.SigScheme != (ushort)TPM_SS.TPM_SS_NONE)
                    return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;

                if (rsaParms.KeyLength != 2048) return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;
            }

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_LEGACY)
            {
                if (key.AlgorithmParms.EncScheme < (ushort)TPM_ES.TPM_ES_RSAESPKCSv15 ||
                    key.AlgorithmParms.EncScheme > (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1 ||
                    key.AlgorithmParms.SigScheme < (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_SHA1 ||
                    key.AlgorithmParms.SigScheme > (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_DER)
                    return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;
                // Under FIPS, a legacy key is rejected only after its schemes pass, so a legacy
                // key with a bad scheme still reports TPM_BAD_KEY_PROPERTY.
                if (isFIPS)
                    return (uint)TPM_RESULT.TPM_NOTFIPS; // not valid in FIPS
            }

            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_SIGNING)
            {
                if (key.AlgorithmParms.EncScheme != (ushort)TPM_ES.TPM_ES_NONE ||
                    key.AlgorithmParms.SigScheme < (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_SHA1 ||
                    key.AlgorithmParms.SigScheme > (ushort)TPM_SS.TPM_SS_RSASSAPKCS1v15_INFO)
                    return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;
            }
            if (key.KeyUsage == (ushort)TPM_KEY_USAGE.TPM_KEY_BIND)
            {
                if (key.AlgorithmParms.EncScheme < (ushort)TPM_ES.TPM_ES_RSAESPKCSv15 ||
                    key.AlgorithmParms.EncScheme > (ushort)TPM_ES.TPM_ES_RSAESOAEP_SHA1_MGF1 ||
                    key.AlgorithmParms.SigScheme != (ushort)TPM_SS.TPM_SS_NONE)
                    return (uint)TPM_RESULT.TPM_BAD_KEY_PROPERTY;
            }
            // Any key with the MIGRATEAUTHORITY flag is refused by this create check.
            if (System.Convert.ToBoolean(key.KeyFlags & (uint)TPM_KEY_FLAGS._TPM_KEY_FLAGS.MIGRATEAUTHORITY))
                return (uint)TPM_RESULT.TPM_INVALID_KEYUSAGE;

            // For example, a 512-bit signing key with valid schemes passes every earlier check and
            // fails here with TPM_NOTFIPS when isFIPS is true.
            if (isFIPS)
            {
                if (rsaParms.KeyLength < 1024 || key.AuthDataUsage == (ushort)TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER)
                    return (uint)TPM_RESULT.TPM_NOTFIPS;
            }

            return (uint)TPM_RESULT.TPM_SUCCESS;
        }

        /// <summary>
        /// Computes the SHA-1 over a packed PCR composite for a selection bitmap. Bit b of byte n
        /// selects PCR n*8+b, lowest bit first, and PCRs are read in ascending order. For example,
        /// selection {0x05, 0x00} reads PCR 0 and PCR 2, giving ValueSize 40 and SizeOfSelect 2. An
        /// empty selection reads nothing and hashes a composite with ValueSize 0.
        /// </summary>
        public byte[] DigestCalc(byte[] selection)
        {
            var pcrComposite = new TPM_PCR_COMPOSITE();
            TPM_DIGEST pcrValue;
            var pcrValueList = new List<TPM_DIGEST>();
            for (uint pcr = 0; pcr < selection.Length * 8; pcr++)
            {
                if ((selection[pcr / 8] & (1 << (int)(pcr % 8))) != 0)
                {
                    _tpmReporting.ReadPCR(pcr, out pcrValue);
                    pcrValueList.Add(pcrValue);
                }
            }
            pcrComposite.PcrValue = pcrValueList.ToArray();
            // Each PCR value is a 20-byte SHA-1 digest, so the value size is 20 times the number
            // of PCRs read.
            pcrComposite.ValueSize = (uint)(pcrValueList.Count * 20);
            pcrComposite.Select.PcrSelect = selection;
            pcrComposite.Select.SizeOfSelect = (ushort)selection.Length;
            var pcrToHash = new[] { Pack.ToBuffer(pcrComposite) };
            return TpmCrypto.CreateSHA1(pcrToHash);
        }
    }
}
