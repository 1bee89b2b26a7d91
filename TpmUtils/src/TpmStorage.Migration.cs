/*
 * Sends TPM 1.2 migration commands (authorized NV writes, migration key authorization, migration
 * blob creation and conversion, re-encryption by a migration authority, and the CMK ordinals) and
 * chains them into whole rewrap and migrate flows. Most ordinals come in layers: a full overload
 * fills the request and picks how to authorize it, and thinner overloads derive sizes, open an
 * OSAP or OIAP session according to the Osap flag, or pull secrets from _tpmConfig and the
 * loaded-key table. An OSAP or DSAP handle is sent on its own, and any other handle is sent
 * together with a secret. For keys whose AuthDataUsage is TPM_AUTH_NEVER, MigrateKey and
 * ConvertMigrationBlob send a plain TPM_TAG_RQU_COMMAND request. ReWrapKey and Ms_MigrateKey move
 * the shared TpmPipe.Ip between the source, migration-authority and destination TPMs, and restore
 * the caller's value before each return.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;
using TpmOrdinals;
using TpmOrdinals.DataType;
using TpmOrdinals.DataStructure;
using TpmOrdinals.Ordinals.Request;
using TpmOrdinals.Ordinals.Response;
using TpmOrdinals.Tddl;
using TpmOrdinals.Utils;
using TpmOrdinals.Exceptions;
using TPMConfig;
using Utils;

namespace TpmUtils
{
    public partial class TpmStorage: TpmUtils
    {

/**
* TPM_NV_WriteValueAuth()
* \brief Wrapper function for the TPM_NV_WriteValueAuth command:
* <table border=0>
* <tr>
* <td> Description </td>
* <td> Message Send </td>
* <td> Message Receive </td>
* </tr>
* <tr>
* <td>This operation writes a value to a defined area, which requires authorization. </td>
* <td><table border=0>
* <tr>
* <td>NV_Index</td>
* <td>uint(4 Bytes)</td>
* </tr>
* <tr>
* <td>offset</td>
* <td>uint(4 Bytes)</td>
* </tr>
* <tr>
* <td>dataSize</td>
* <td>uint(4 Bytes)</td>
* </tr>
* <tr>
* <td>data</td>
* <td>byte[]</td>
* </tr>
* <tr>
* <td>AuthValue</td>
* <td>TPM_AUTHDATA(20 Bytes)</td>
* </tr>
* </table></td>
* <td><table border=0>
* <tr>
* <td>return-code</td>
* <td>uint(4 Bytes)</td>
* </tr>
* <tr>
* <td>outAuth</td>
* <td>TPM_DIGEST</td>
* </tr>
* </table></td>
* </tr>
* </table>
* \param nvIndex StorageIndex containing the to be saved Password Values
* \param offset
* \param dataSize
* \param data
* \param authData AuthValue and AuthSessionHandle for the command authentication
* \return Returns the TPM return code.
*/
public uint WriteValueAuth(uint nvIndex, uint offset, uint dataSize, byte[] data, uint authHandle, TPM_AUTHDATA authData)
{
    // The request and response objects are filled and parsed by TpmGeneral.SendTpmOrdinal; this
    // method only sets fields and reads ReturnCode.
    TPM_NV_WriteValueAuthReq req = new TPM_NV_WriteValueAuthReq();
    TPM_NV_WriteValueAuthResp rsp = new TPM_NV_WriteValueAuthResp();

    // The request sizes are taken exactly as given, so dataSize is passed on as it stands even if
    // it differs from data.Length.
    req.NvIndex = nvIndex;      //save to
    req.Offset = offset;
    req.DataSize = dataSize;
    req.Data = data;
    // Only an OIAP handle gets the 20-byte authData value passed along. For any other handle, only
    // the handle itself is sent.
    if (_tpmSession.IsOIAPSession(authHandle))
        TpmGeneral.SendTpmOrdinal(req, rsp, authHandle, authData.AuthData);
    else
        TpmGeneral.SendTpmOrdinal(req, rsp, authHandle);
    // The return code is also kept in _status, so callers can read the result of the last NV write
    // later.
    _status = rsp.ReturnCode;
    return rsp.ReturnCode;
}

public uint AuthorizeMigrationKey(ushort migSchem, TPM_PUBKEY pubkey, out TPM_MIGRATIONKEYAUTH outData)
{
    // The Osap flag picks the session type: an OSAP session bound to the owner, or a plain OIAP
    // session. The auth-handle overload then supplies the secret when the session is OIAP.
    if (Osap)
    {
        uint authHandle = _tpmSession.CreateOSAPOwner();
        return AuthorizeMigrationKey(migSchem, pubkey, authHandle, out outData);
    }
    else
    {
        uint authHandle = _tpmSession.CreateOIAP();
        return AuthorizeMigrationKey(migSchem, pubkey, authHandle, out outData);
    }
}



/// <summary>
/// The owner secret is chosen by session type and target. OSAP or DSAP handles carry their own
/// shared secret. Otherwise, the migration owner secret is used when the target is remote and
/// TpmPipe.Ip equals the configured migration IP (and is not null). In every other case the admin
/// owner secret is used.
/// </summary>
public uint AuthorizeMigrationKey(ushort migSchem, TPM_PUBKEY pubkey, uint authHandle, out TPM_MIGRATIONKEYAUTH outData)
{

	TPM_AuthorizeMigrationKeyReq req = new TPM_AuthorizeMigrationKeyReq ();
	TPM_AuthorizeMigrationKeyResp rsp = new TPM_AuthorizeMigrationKeyResp ();
	
	req.MigrationKey = pubkey;
	req.MigrationScheme = migSchem; 
	
	if (_tpmSession.IsOSAPSession (authHandle) || _tpmSession.IsDSAPSession (authHandle))
		TpmGeneral.SendTpmOrdinal (req, rsp, authHandle);
	else if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote && TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress && TpmPipe.Ip != null)
		TpmGeneral.SendTpmOrdinal (req, rsp, authHandle, _tpmConfig.ConfMigration.OwnerAuthData);
	else
		TpmGeneral.SendTpmOrdinal (req, rsp, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
	
	// outData is only meaningful on success. For any nonzero return code it is set to null, so
	// callers must check the code first.
	if (rsp.ReturnCode == 0) {
		outData = rsp.OutData;
	} else {
		outData = null;
	}
	
	return rsp.ReturnCode;
	
}


/// <summary>
/// The authorization for the migration-authority key is chosen from the loaded-key table. An
/// unknown handle or a TPM_AUTH_NEVER key is sent with no auth session. An OSAP or DSAP handle is
/// sent alone, and an OIAP handle is sent with the key's DataUsageAuth.
/// </summary>
public uint MigrateKey(uint maKeyHandle, TPM_PUBKEY pubKey, byte[] inData, uint maAuthHandle, out byte[] outData)	{
	TPM_MigrateKeyReq req = new TPM_MigrateKeyReq();
	TPM_MigrateKeyResp rsp = new TPM_MigrateKeyResp();

    // outData starts as null so that every failed call returns null, not an unassigned value.
    outData = null;
    req.PubKey = pubKey;
    req.inData = inData;
    // inData must not be null, because its Length is read here to build the size field.
    req.inDataSize = (UInt32)(inData.Length);
    req.MaKeyHandle = maKeyHandle;

    // When the key is not in LoadedKeys, the command is still sent without auth, with only an
    // informational log entry, and the chip's return code decides the outcome.
    if (!LoadedKeys.ContainsKey(maKeyHandle))
    {
        _logger.LogMessage("Key to be used to migrate the key is not loaded!", Message.Severity.Informational);
        // Setting the no-auth tag here overrides the request's default tag, so no session trailer
        // is expected for this request.
        req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
        TpmGeneral.SendTpmOrdinal(req, rsp);
    }
    else if (LoadedKeys[maKeyHandle].Key.AuthDataUsage == (TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
    {
        req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
        TpmGeneral.SendTpmOrdinal(req, rsp);
    }
    else if (_tpmSession.IsOSAPSession(maAuthHandle) || _tpmSession.IsDSAPSession(maAuthHandle))
        TpmGeneral.SendTpmOrdinal(req, rsp, maAuthHandle);
    else
        TpmGeneral.SendTpmOrdinal(req, rsp, maAuthHandle, LoadedKeys[maKeyHandle].DataUsageAuth);

    // rsp.OutData is copied only on TPM_SUCCESS; on any other code outData stays null.
    if (rsp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
        outData = rsp.OutData;
    return rsp.ReturnCode;
}


/// <summary>
/// Picks a session for the migration-authority key and then calls the full overload. For example, a
/// loaded key with TPM_AUTH_NEVER goes straight through with UInt32.MaxValue as a handle that is
/// never used, and no session is opened.
/// </summary>
public uint MigrateKey(uint maKeyHandle, TPM_PUBKEY pubKey, byte[] inData, out byte[] outData)
{
    // UInt32.MaxValue is only a placeholder. The no-auth branch of the full overload never reads
    // it.
    uint authHandle = UInt32.MaxValue;

    // Loaded keys marked TPM_AUTH_NEVER skip session creation entirely.
    if (LoadedKeys.ContainsKey(maKeyHandle) && LoadedKeys[maKeyHandle].Key.AuthDataUsage == (TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
        return MigrateKey(maKeyHandle, pubKey, inData, authHandle, out outData);
    if (Osap)
    {
        // The OSAP session is bound to this key and its DataUsageAuth. This branch reads
        // LoadedKeys[maKeyHandle] without first checking that the key is present.
        authHandle = _tpmSession.CreateOSAPKeyHandle(LoadedKeys[maKeyHandle].DataUsageAuth, maKeyHandle);
        return MigrateKey(maKeyHandle, pubKey, inData, authHandle, out outData);
    }
    else
    {
        // With OIAP, the secret is attached later by the full overload, using the key's
        // DataUsageAuth.
        authHandle = _tpmSession.CreateOIAP();
        return MigrateKey(maKeyHandle, pubKey, inData, authHandle, out outData);
    }
}
	
/// <summary>
/// Unwraps a migration blob under the parent key. The authorization choice follows the same table
/// as MigrateKey, with parentHandle as the key.
/// </summary>
public uint ConvertMigrationBlob(uint parentHandle, uint inDataSize, byte[] inData, uint randomSize, byte[] random, uint authHandle, out byte[] outData)	{
	TPM_ConvertMigrationBlobReq req = new TPM_ConvertMigrationBlobReq ();
	TPM_ConvertMigrationBlobResp rsp = new TPM_ConvertMigrationBlobResp ();
    // outData stays null unless the TPM returns TPM_SUCCESS.
    outData = null;

	req.InData = inData;
	req.InDataSize = inDataSize;
	req.ParentHandle = parentHandle;
	req.Random = random;

    // With no random buffer, RandomSize is forced to 0 regardless of the randomSize argument. For
    // example, passing random = null with randomSize = 20 still sends a size of 0.
    if (random != null)
        req.RandomSize = randomSize;
    else
        req.RandomSize = 0;

    // With an unknown parent key the request is sent as a plain no-auth command, and the chip's
    // return code decides the outcome.
    if (!LoadedKeys.ContainsKey(parentHandle))
    {
        _logger.LogMessage("Key to be used to decrypt the key is not loaded!", Message.Severity.Informational);
        // The plain command tag makes the request go out without an auth trailer, matching the
        // unauthenticated SendTpmOrdinal call below.
        req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
        TpmGeneral.SendTpmOrdinal(req, rsp);
    }
    else if (LoadedKeys[parentHandle].Key.AuthDataUsage == (TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
    {
        // Parent keys marked TPM_AUTH_NEVER take the same no-auth path as unknown keys.
        req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_COMMAND;
        TpmGeneral.SendTpmOrdinal(req, rsp);
    }
    else if (_tpmSession.IsOSAPSession(authHandle) || _tpmSession.IsDSAPSession(authHandle))
        TpmGeneral.SendTpmOrdinal(req, rsp, authHandle);
    else
        TpmGeneral.SendTpmOrdinal(req, rsp, authHandle, LoadedKeys[parentHandle].DataUsageAuth);

    // Only a successful call exposes the converted key data. Any error code leaves outData null.
    if (rsp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
        outData = rsp.OutData;
    return rsp.ReturnCode;
}

/// <summary>
/// Both sizes are derived from the array lengths, and a null array gives 0. For example, a 256-byte
/// blob and a 20-byte random value are sent with inDataSize 256 and randomSize 20.
/// </summary>
public uint ConvertMigrationBlob(uint parentHandle, byte[] inData, byte[] random, uint authHandle, out byte[] outData)
{
    uint rndSize = 0;
    uint inDataSize = 0;

    // A null inData is passed on with size 0 rather than throwing here, so the TPM reports the
    // error.
    if (inData != null)
        inDataSize = (uint)(inData.Length);
    if(random!=null)
        rndSize = (uint)(random.Length);
    return ConvertMigrationBlob(parentHandle, inDataSize, inData, rndSize, random, authHandle, out outData);
}


/// <summary>
/// Opens a suitable session for the parent key and then chains through the length-deriving overload
/// to the full one.
/// </summary>
public uint ConvertMigrationBlob(uint parentHandle, byte[] inData, byte[] random, out byte[] outData)
{
    
    uint authHandle = 0;

    //key hasn't been loaded outside
    if (!LoadedKeys.ContainsKey(parentHandle))
    {
        // An unknown parent gets an OIAP session regardless of the Osap flag. The full overload
        // then sends it without auth, because the key is still not in LoadedKeys.
        _logger.LogMessage("the parent key for ConvertMigrationBlob is not on the loaded keys and the ordianl will be sent as OIAP  no matter Oiap/Osap Flag", Message.Severity.Warning);
        // This OIAP handle is created even though the full overload's unknown-key branch does not
        // use it.
        authHandle = _tpmSession.CreateOIAP();
        return ConvertMigrationBlob(parentHandle, inData, random, authHandle, out outData);
        
    }

    //for 1.2 keys with AuthDataUsage = 0, command should be sent with a Tag = 0xc1
    if (LoadedKeys[parentHandle].Key.AuthDataUsage == (TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
    {
        // UInt32.MaxValue is passed as the handle, and the full overload's TPM_AUTH_NEVER branch
        // sends the command without reading it.
        return ConvertMigrationBlob(parentHandle, inData, random, UInt32.MaxValue, out outData);
    }

    //for 1.2 keys, osap session should be used
    if (Osap)
    {
        // The OSAP session is bound to the parent handle and the parent's DataUsageAuth from
        // LoadedKeys.
        authHandle = _tpmSession.CreateOSAPKeyHandle(LoadedKeys[parentHandle].DataUsageAuth, parentHandle);
        return ConvertMigrationBlob(parentHandle, inData, random, authHandle, out outData);
    }
    //for 1.2 keys, OIAP session should be used
    else
    {
        authHandle = _tpmSession.CreateOIAP();
        return ConvertMigrationBlob(parentHandle, inData, random, authHandle, out outData);
    }



}

/// <summary>
/// This is the TPM 1.2 reserved handle for the Storage Root Key. It is compared against parent
/// handles below to pick the SRK secret from configuration.
/// </summary>
private const uint TPM_KH_SRK = 0x40000000;

/// <summary>
/// Uses the SRK as the parent, so the SRK handle must be in LoadedKeys to get a session other than
/// OIAP.
/// </summary>
public uint ConvertMigrationBlob(byte[] inData, byte[] random, out byte[] outData)
{
    return ConvertMigrationBlob(TPM_KH_SRK, inData, random, out outData);
}

/// <summary>
/// Sends TPM_CreateMigrationBlob with two auth sessions. Session 1 authorizes the parent key, and
/// session 2 carries the migration secret of the entity being migrated. Both trailers are built
/// here with FillSessionTrailer1/2 and are verified after a successful response.
/// </summary>
public uint CreateMigrationBlob( uint parentHandle, 
								   ushort migrationType, 
								   TPM_MIGRATIONKEYAUTH migrationKeyAuth, 
								   uint encDataSize, 
								   byte[] encData, 
								   uint parentAuthHandle, uint entityAuthHandle, byte[] entityMigrationAuth, 
								   out byte[] random, out byte[] data )	{
	TPM_CreateMigrationBlobReq req = new TPM_CreateMigrationBlobReq ();
	TPM_CreateMigrationBlobResp rsp = new TPM_CreateMigrationBlobResp ();

    // Both out buffers start as null, so they stay null on every error return, including the early
    // TPM_INVALID_KEYHANDLE return.
    data = null;
    random = null;
	req.MigrationKeyAuth = migrationKeyAuth; 
	req.ParentHandle = parentHandle; 
	req.MigrationType = migrationType;
    req.EncData = encData;
    req.EncDataSize = encDataSize;
		
    // The parent must be in LoadedKeys even when it is the SRK, because its AuthDataUsage is read
    // after the command returns. An unknown parent returns TPM_INVALID_KEYHANDLE without
    // contacting the TPM.
    if (!LoadedKeys.ContainsKey(parentHandle))
    {

        _logger.LogMessage("Key to be used to decrypt encData is not loaded!", Message.Severity.Error);
        return (uint)TPM_RESULT.TPM_INVALID_KEYHANDLE;
    }

    // For the SRK, the parent secret comes from ConfAdmin.SrkAuthData instead of the loaded-key
    // table.
    if (parentHandle == TPM_KH_SRK)
    {
        // Empty nonce arrays are passed for both trailers, and the ContinueSession flag is the
        // session manager's current value.
        _tpmSession.FillSessionTrailer1(req, _tpmConfig.ConfAdmin.SrkAuthData, parentAuthHandle, _tpmSession.ContinueSession, new TPM_NONCE[0]);
        _tpmSession.FillSessionTrailer2(req, entityMigrationAuth, entityAuthHandle, _tpmSession.ContinueSession, new TPM_NONCE[0]);
        TpmGeneral.SendTpmOrdinal(req, rsp);
    }
    else
    {
        // A parent marked TPM_AUTH_NEVER needs no parent session, so only the entity's migration
        // session is sent.
        if (LoadedKeys[parentHandle].Key.AuthDataUsage == (TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
        {
            // The AUTH1 tag tells the TPM to expect a single trailer, the one for the entity
            // migration session.
            req.Tag = (ushort)TPM_TAG.TPM_TAG_RQU_AUTH1_COMMAND;
            TpmGeneral.SendTpmOrdinal(req, rsp, entityAuthHandle, entityMigrationAuth);
        }
        else
        {
            // For a non-SRK parent that requires auth, session 1 is keyed with the parent's
            // DataUsageAuth from LoadedKeys.
            _tpmSession.FillSessionTrailer1(req, LoadedKeys[parentHandle].DataUsageAuth, parentAuthHandle, _tpmSession.ContinueSession, new TPM_NONCE[0]);
            _tpmSession.FillSessionTrailer2(req, entityMigrationAuth, entityAuthHandle, _tpmSession.ContinueSession, new TPM_NONCE[0]);
            TpmGeneral.SendTpmOrdinal(req, rsp);
        }
    }

    // The response trailers are checked only on success, and the output buffers are filled only on
    // success.
    if (rsp.ReturnCode == (uint)TPM_RESULT.TPM_SUCCESS)
    {
        // Trailers are verified only when the parent's AuthDataUsage is not TPM_AUTH_NEVER. In
        // that case both sessions were sent and both must be checked against the same secrets used
        // to fill them.
        if (LoadedKeys[parentHandle].Key.AuthDataUsage != (TPM_AUTH_DATA_USAGE.TPM_AUTH_NEVER))
        {
            // The verification secret mirrors the fill step: SrkAuthData for the SRK handle,
            // otherwise the key's DataUsageAuth.
            _tpmSession.VerifySessionTrailer1(rsp, parentHandle == TPM_KH_SRK ? _tpmConfig.ConfAdmin.SrkAuthData : LoadedKeys[parentHandle].DataUsageAuth, parentAuthHandle);
            _tpmSession.VerifySessionTrailer2(rsp, entityMigrationAuth, entityAuthHandle);
        }
        
        // data receives rsp.OutData and random receives rsp.Random. Callers that swap their out
        // arguments get the two buffers swapped.
        data = rsp.OutData;
        random = rsp.Random;
    }
    return rsp.ReturnCode;
}


	public uint CreateMigrationBlob( uint parentHandle, 
									   ushort migrationType, 
									   TPM_MIGRATIONKEYAUTH migrationKeyAuth, 
									   byte[] encData, 
									   uint parentAuthHandle, uint entityAuthHandle, byte[] entityMigrationAuth, 
									   out byte[] random, out byte[] data )	
	{
	
	// encData must not be null, because its Length is read here to derive encDataSize.
	return CreateMigrationBlob(parentHandle, migrationType, migrationKeyAuth, (uint)encData.Length, 
		encData, parentAuthHandle, entityAuthHandle, entityMigrationAuth, out random, out data);
	
}


 /// <summary>
 /// Opens the entity and parent sessions itself, then calls the full overload. The entity migration
 /// secret is read from the loaded key at migrateKeyHandle.
 /// </summary>
 public uint CreateMigrationBlob(uint parentHandle,  ushort migrationType, TPM_MIGRATIONKEYAUTH migrationKeyAuth,
                                                     byte[] encData, uint migrateKeyHandle, out byte[] random, out byte[] data)
    {
        //the parent key are loaded by key parent/child relationship
        uint parentAuthHandle;
        // The entity session for the migration secret is always OIAP, independent of the Osap
        // flag.
        uint entityAuthHandle = _tpmSession.CreateOIAP();
        // A null encData returns TPM_BAD_PARAM_SIZE with both outputs null, and nothing is sent to
        // the TPM.
        if (encData == null)
        {
            _logger.LogMessage("function CreateMigrationBlob got EncData=null as input", Message.Severity.Error);
            random = null; data = null;
            return ((uint)TPM_RESULT.TPM_BAD_PARAM_SIZE);
        }

        // migrateKeyHandle must be present in _loadedKeys, because its DataMigrationAuth becomes
        // the second session's secret.
        byte[] entityMigrationAuth = _loadedKeys[migrateKeyHandle].DataMigrationAuth;



        // Only the parent session follows the Osap flag. With OSAP it is bound to the parent
        // handle and the parent's DataUsageAuth.
        if (Osap)
        {
            parentAuthHandle = _tpmSession.CreateOSAPKeyHandle(_loadedKeys[parentHandle].DataUsageAuth, parentHandle);
            return CreateMigrationBlob(parentHandle, migrationType, migrationKeyAuth, (uint)(encData.Length),
                  encData, parentAuthHandle, entityAuthHandle, entityMigrationAuth, out random, out data);
        }
        else
        {
            parentAuthHandle = _tpmSession.CreateOIAP();
            return CreateMigrationBlob(parentHandle, migrationType, migrationKeyAuth, (uint)(encData.Length),
                   encData, parentAuthHandle, entityAuthHandle, entityMigrationAuth, out random, out data);
        }

    }

 /// <summary>
 /// Rewraps a key on the source TPM under DestParentPubKey using TPM_MS_REWRAP. It authorizes the
 /// destination public key, creates the migration blob, and writes the resulting blob back into
 /// toMigrateKey.EncData.
 /// </summary>
 public uint ReWrapKey(TPM_PUBKEY DestParentPubKey, uint SourceParentKey_handel, TpmStorage SourceStorage, string SourceIP, uint toMigrateKey_handel, TPM_KEY_GEN toMigrateKey)
 {

     TPM_KEY_GEN toMigrateKey_migrated = new TPM_KEY_GEN();//keep the migrated key read for convert migrate blob
     TPM_MIGRATIONKEYAUTH destMigAuth = new TPM_MIGRATIONKEYAUTH();
     ushort MigTpye = (ushort)TPM_MIGRATE_SCHEME.TPM_MS_REWRAP;
     uint rc;
     byte[] MigBlob;
     byte[] rand;
     // The caller's TpmPipe.Ip is saved so that every exit path can restore it after the commands
     // have been sent to SourceIP.
     string saveIP = TpmPipe.Ip;
     

    
     // All following commands in this method go to the source TPM through the shared TpmPipe.Ip.
     TpmPipe.Ip = SourceIP;//send command the the key's place
     // This uses the overload that opens its own OSAP or OIAP owner session on SourceStorage.
     rc = SourceStorage.AuthorizeMigrationKey(MigTpye, DestParentPubKey, out destMigAuth);

     if (rc != (uint)TPM_RESULT.TPM_SUCCESS)
     {
	     _logger.LogMessage("Failed to Authorize key:" + DestParentPubKey + " with Error:" + TpmOrdinals.Utils.Common.ResourceTypeOutput(rc), Message.Severity.Error);
          TpmPipe.Ip = saveIP;
		 return rc;
    		 
    		 
     }
    
     // With this argument order, MigBlob receives the blob's Random field and rand receives its
     // OutData.
     rc = SourceStorage.CreateMigrationBlob(SourceParentKey_handel, MigTpye, destMigAuth, toMigrateKey.EncData, toMigrateKey_handel, out MigBlob, out rand);
    
    
     if (rc != (uint)TPM_RESULT.TPM_SUCCESS)
     {
	     _logger.LogMessage("Failed to create Migration Blob for key:" + toMigrateKey, Message.Severity.Error);
         TpmPipe.Ip = saveIP;
         return rc;
     }
    
     // EncData is replaced with the OutData buffer (held in rand). On any failure above,
     // toMigrateKey is left untouched.
     toMigrateKey.EncData = rand;
     TpmPipe.Ip = saveIP;
     return ((uint)TPM_RESULT.TPM_SUCCESS);
    
 }


 /// <summary>
 /// Moves a key between TPMs through a migration authority with TPM_MS_MIGRATE. The steps are:
 /// fetch the MA public key, authorize it and create the blob on the source, re-encrypt the data
 /// part with TPM_MigrateKey on the MA, and convert the blob under the destination parent. Each
 /// step retargets TpmPipe.Ip.
 /// </summary>
 public uint Ms_MigrateKey(uint DestParentKeyHandle, uint SourceParentKey_handel, TpmStorage SourceStorage, TpmStorage DestinationStorage,string SourceIP, string DestIP, uint toMigrateKey_handel, TPM_KEY_GEN toMigrateKey,uint Ma_key_handle)
 {



     TPM_MIGRATIONKEYAUTH destMigAuth = new TPM_MIGRATIONKEYAUTH();
     ushort MigTpye = (ushort)TPM_MIGRATE_SCHEME.TPM_MS_MIGRATE;
     uint rc;
     byte[] migBlob;
     byte[] rand;
     byte[] rand2;
     byte[] outData;
     // Every return path restores this saved IP, whether the flow succeeds or fails.
     string originIp = TpmPipe.Ip;
     TPM_PUBKEY reWrappedPubkey = new TPM_PUBKEY();
     TPM_PUBKEY migratePubKey = new TPM_PUBKEY();

     //get the migratePubKey info from the destination Storage
     TpmPipe.Ip = TpmUtils._tpmConfig.ConfGeneral.ConfigRemote.IpAddress;
     // The MA public key is read through the shared _tpmStorage while TpmPipe.Ip points at the
     // configured remote IP, not through SourceStorage or DestinationStorage.
     migratePubKey = TpmUtils._tpmStorage.GetPubKey(Ma_key_handle);

     // From here, the authorization and blob creation run on the source TPM.
     TpmPipe.Ip = SourceIP;
     uint authHandleSource;
     // The source owner session is OSAP regardless of the Osap flag. It uses the migration owner
     // secret when the source is the configured migration IP, and the admin owner secret
     // otherwise.
     if (TpmOrdinals.Tddl.TpmPipe.Ip == TpmUtils._tpmConfig.ConfMigration.IpAddress)
         authHandleSource = TpmUtils._tpmSession.CreateOSAPOwner(TpmUtils._tpmConfig.ConfMigration.OwnerAuthData, new ushort[0]);//using the migration auth

     else
         authHandleSource = TpmUtils._tpmSession.CreateOSAPOwner(new ushort[0]);//using the admin auth

     // Authorizes the MA public key as the migration destination for TPM_MS_MIGRATE, using the
     // OSAP owner session opened above.
     rc = SourceStorage.AuthorizeMigrationKey(MigTpye, migratePubKey, authHandleSource, out destMigAuth);
     if (rc != (uint)TPM_RESULT.TPM_SUCCESS)
     {
         _logger.LogMessage("fail to AutherzieMigration key with error:" + TpmOrdinals.Utils.Common.ReturnCodeOutput(rc), Message.Severity.Warning);
         TpmPipe.Ip = originIp;
         return rc;
     }

     // migBlob receives the blob's Random field and rand receives its OutData. Later steps use
     // rand as data and migBlob as the random value.
     rc = SourceStorage.CreateMigrationBlob(SourceParentKey_handel, MigTpye, destMigAuth, toMigrateKey.EncData, toMigrateKey_handel, out migBlob, out rand);
     if (rc != (uint)TPM_RESULT.TPM_SUCCESS)
     {
         _logger.LogMessage("fail to createMigratiomBlob for key:"+toMigrateKey+" with error:" 
             + TpmOrdinals.Utils.Common.ReturnCodeOutput(rc), Message.Severity.Warning);
         TpmPipe.Ip = originIp;
         return rc;
     }




     // The destination parent's public key is read from the destination TPM.
     TpmPipe.Ip = DestIP;//same as destination
     reWrappedPubkey = new TPM_PUBKEY();

         // For the SRK, the public key comes from configuration, chosen by whether DestIP is the
         // migration IP. The algorithm parameters come from the SRK entry in _loadedKeys.
         if(DestParentKeyHandle == TPM_KH_SRK)
         {
             if (DestIP == TpmUtils._tpmConfig.ConfMigration.IpAddress)
                 reWrappedPubkey.PubKey = TpmUtils._tpmConfig.ConfMigration.SrkPub;
             else
                 reWrappedPubkey.PubKey = TpmUtils._tpmConfig.ConfAdmin.SrkPub;


             // The SRK handle must be present in _loadedKeys here so that its AlgorithmParms can
             // be copied.
             reWrappedPubkey.AlgorithmParms = _loadedKeys[DestParentKeyHandle].Key.AlgorithmParms;
         }

         else
         {
             // For any other destination parent, GetPubKey queries the destination TPM. A null
             // result is handled below using DestinationStorage.Status.
             reWrappedPubkey = DestinationStorage.GetPubKey(DestParentKeyHandle);
         }

         // When the destination public key cannot be read, the destination storage's last status
         // code is returned in place of a TPM_MigrateKey result.
         if (reWrappedPubkey == null)
         {
             _logger.LogMessage("MS_MIGRATE function failed to retrive Pub Key of Destination Key with Error:" + TpmOrdinals.Utils.Common.ReturnCodeOutput(DestinationStorage.Status), Message.Severity.Warning);
             TpmPipe.Ip = originIp;
             return DestinationStorage.Status;
         }

         // The MA key lives on the configured remote TPM, so TPM_MigrateKey is sent there through
         // _tpmStorage.
         TpmPipe.Ip = TpmUtils._tpmConfig.ConfGeneral.ConfigRemote.IpAddress;
         // The blob's OutData (rand) is re-encrypted from the MA key to the destination parent's
         // public key. The result, rand2, becomes the input data for conversion.
         rc = TpmUtils._tpmStorage.MigrateKey(Ma_key_handle, reWrappedPubkey, rand, out rand2);
         if (rc != (uint)TPM_RESULT.TPM_SUCCESS)
         {
             _logger.LogMessage("fail to tpm_MigrateKey with Error:" + TpmOrdinals.Utils.Common.ReturnCodeOutput(rc), Message.Severity.Warning);
             TpmPipe.Ip = originIp;
             return rc;
         }

         // Conversion must run where DestParentKeyHandle is loaded, so TpmPipe.Ip is pointed at
         // the destination again.
         TpmPipe.Ip = DestIP;//same as destination
         // The re-encrypted data (rand2) is passed as inData, and the blob's Random field (held in
         // migBlob) is passed as the random value.
         rc = DestinationStorage.ConvertMigrationBlob(DestParentKeyHandle, rand2, migBlob, out outData);
         if (rc != (uint)TPM_RESULT.TPM_SUCCESS)
         {
             _logger.LogMessage("fail to tpm_ConvertMigrationBlob with Error:" + TpmOrdinals.Utils.Common.ReturnCodeOutput(rc), Message.Severity.Warning);
             TpmPipe.Ip = originIp;
             return rc;
         }

         // Only a full success overwrites EncData. Any earlier failure leaves toMigrateKey
         // unchanged.
         toMigrateKey.EncData = outData;
         TpmPipe.Ip = originIp;
         return ((uint)TPM_RESULT.TPM_SUCCESS);

 }

	//-------------------------------------------------------
	#region CMK functions
	//-------------------------------------------------------
	/// <summary>
	/// TPM_CMK functions - request TPM module to */set policy restrictions* for CMK keys.
	/// </summary>
	/// <param name="restriction"></param>
	/// <param name="authHandle"></param>
	/// <param name="ownerAuthData"></param>
	/// <returns></returns>
	public uint CMK_SetRestrictions(uint restriction, uint authHandle, byte[] ownerAuthData)
	{
        // For OSAP or DSAP handles the session's shared secret authorizes the call, so
        // ownerAuthData is only sent with other handle types.
        TPM_CMK_SetRestrictionsReq req = new TPM_CMK_SetRestrictionsReq();
        TPM_CMK_SetRestrictionsResp rsp = new TPM_CMK_SetRestrictionsResp();
        req.Restriction = restriction;
        if (_tpmSession.IsOSAPSession(authHandle) || _tpmSession.IsDSAPSession(authHandle))
            TpmGeneral.SendTpmOrdinal(req, rsp, authHandle);
        else
            TpmGeneral.SendTpmOrdinal(req, rsp, authHandle, ownerAuthData);
        return rsp.ReturnCode;
	}

	/// <summary>
	/// TPM_CMK functions - request TPM module to */set policy restrictions* for CMK keys.
	/// It uses the default owner auth data
	/// </summary>
	/// <param name="restriction"></param>
	/// <param name="authHandle"></param>
	/// <returns></returns>
	public uint CMK_SetRestrictions(uint restriction, uint authHandle)
	{
		return CMK_SetRestrictions (restriction, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData);
	}
	/// <summary>
	/// The ADIP encryption schemes are only passed when an OSAP owner session is opened. In OIAP
	/// mode they are ignored, and the call falls through to the admin owner secret.
	/// </summary>
	public uint CMK_SetRestrictions (uint restriction, params UInt16[] adipEncryptionScheme)
	{
		uint authHandle = UInt32.MaxValue;
		// The UInt32.MaxValue starting value is always replaced, because both branches assign a
		// session handle.
		if (Osap) {
			authHandle = _tpmSession.CreateOSAPOwner (adipEncryptionScheme);
		} else {
			authHandle = _tpmSession.CreateOIAP ();
		}
		return CMK_SetRestrictions (restriction, authHandle);
	}

	/// <summary>
	/// TMP_CMK function - authorizes the creation and migration destination of CMK migratable keys.
	/// </summary>
	/// <param name="migrationAuthorityDigest"></param>
	/// <param name="authHandle"></param>
	/// <param name="ownerAuthData"></param>
	/// <param name="outData"></param>
	/// <returns></returns>
	public uint CMK_ApproveMA(TPM_DIGEST migrationAuthorityDigest, uint authHandle, byte[] ownerAuthData, out TPM_DIGEST outData)
	{
        // outData is null unless the TPM returns 0, when rsp.OutData is cast to TPM_DIGEST.
        TPM_CMK_ApproveMAReq req = new TPM_CMK_ApproveMAReq();
        TPM_CMK_ApproveMAResp rsp = new TPM_CMK_ApproveMAResp();
        outData = null;
        req.MigrationAuthorityDigest = migrationAuthorityDigest;
        // This uses the same secret rule as CMK_SetRestrictions: OSAP or DSAP handles are sent
        // alone, and other handles are sent with ownerAuthData.
        if (_tpmSession.IsOSAPSession(authHandle) || _tpmSession.IsDSAPSession(authHandle))
            TpmGeneral.SendTpmOrdinal(req, rsp, authHandle);
        else
            TpmGeneral.SendTpmOrdinal(req, rsp, authHandle, ownerAuthData);
        if (rsp.ReturnCode == 0)
            outData = (TPM_DIGEST)rsp.OutData;
        return rsp.ReturnCode;
	}

	/// <summary>
	/// TMP_CMK function - authorizes the creation and migration destination of CMK migratable keys.
	/// It uses the default owner auth data
	/// </summary>
	/// <param name="migrationAuthorityDigest"></param>
	/// <param name="authHandle"></param>
	/// <param name="outData"></param>
	/// <returns></returns>
	public uint CMK_ApproveMA(TPM_DIGEST migrationAuthorityDigest, uint authHandle, out TPM_DIGEST outData)
	{
		return CMK_ApproveMA (migrationAuthorityDigest, authHandle, _tpmConfig.ConfAdmin.OwnerAuthData, out outData);
	}

	/// <summary>
	/// In OIAP mode the owner secret is always the admin one, because the overload called next
	/// passes ConfAdmin.OwnerAuthData.
	/// </summary>
	public uint CMK_ApproveMA (TPM_DIGEST migrationAuthorityDigest, out TPM_DIGEST outData, params UInt16[] adipEncryptionScheme)
	{
		uint authHandle = UInt32.MaxValue;
		if (Osap) {
			// The migration owner secret is used for the OSAP session only when the target is
			// remote, a migration IP is configured, and TpmPipe.Ip matches it.
			if (_tpmConfig.ConfGeneral.ConfigRemote.IsRemote && 
				_tpmConfig.ConfMigration.IpAddress != null &&
				TpmPipe.Ip == _tpmConfig.ConfMigration.IpAddress){
				authHandle = _tpmSession.CreateOSAPOwner (_tpmConfig.ConfMigration.OwnerAuthData, adipEncryptionScheme);
			} else
				authHandle = _tpmSession.CreateOSAPOwner (adipEncryptionScheme);
		} else {
			authHandle = _tpmSession.CreateOIAP ();
		}
		return CMK_ApproveMA (migrationAuthorityDigest, authHandle, out outData);
	}

	/// <summary>
	/// TPM_CMK function - creates CMK migratable keys.
	/// </summary>
	/// <param name="parentHandle"></param>
	/// <param name="dataUsageAuth"></param>
	/// <param name="keyInfo"></param>
	/// <param name="migrationAuthorityApproval"></param>
	/// <param name="migrationAuthorityDigest"></param>
	/// <param name="authHandle"></param>
	/// <param name="parentAuthData"></param>
	/// <returns></returns>
	public uint CMK_CreateKey(UInt32 parentHandle, TPM_AUTHDATA dataUsageAuth, TPM_KEY12 keyInfo,
         TPM_DIGEST migrationAuthorityApproval, TPM_DIGEST migrationAuthorityDigest, uint authHandle,
		byte[] parentAuthData)
	{
		// Creates a CMK key under parentHandle. A new usage secret is sent encrypted through the
		// auth session, and on success the returned key is recorded in _keyList as
		// migrate-restricted.
		TPM_CMK_CreateKeyReq req = new TPM_CMK_CreateKeyReq();
		TPM_CMK_CreateKeyResp rsp = new TPM_CMK_CreateKeyResp();
		TPMConfig.TpmStorage.KeyHandle keyHandle = new TPMConfig.TpmStorage.KeyHandle ();

		// - prepare for the request
		req.ParentHandle = parentHandle;
        // dataUsageAuth is encrypted with the session identified by authHandle before it is sent,
        // so authHandle must be an existing session.
        req.DataUsageAuth = _tpmSession.EncryptAuthData(dataUsageAuth, authHandle); 
		req.KeyInfo = keyInfo;
		req.MigrationAuthorityApproval = migrationAuthorityApproval;
		req.MigrationAuthorityDigest = migrationAuthorityDigest;

		// The current continue-session flag is saved and forced to keep the session open for this
		// command, then restored right after sending.
		byte oldContinueSession = _tpmSession.ContinueSession;
		_tpmSession.ContinueSession = (byte)TPM_CONTINUE_USE_FLAG.TPM_CONTINUE_USE_FLAG_KEEP_SESSION_OPEN;

		_logger.AddInfoMessage ("Create a TPM CMK Key of "+keyInfo.KeyLength+" bits");
		if (_tpmSession.IsOSAPSession (authHandle) || _tpmSession.IsDSAPSession (authHandle))
			TpmGeneral.SendTpmOrdinal (req, rsp, authHandle);
		else
			TpmGeneral.SendTpmOrdinal (req, rsp, authHandle, parentAuthData);
		// The flag is restored before the return code is checked, so a failed command still leaves
		// the session manager's previous setting in place.
		_tpmSession.ContinueSession = oldContinueSession;

		// The wrapped key is verified, copied and stored only when the TPM returns 0.
		if (rsp.ReturnCode == 0) {
		// verify key value
			if (!VerifyKeyValue (rsp.WrappedKey, req.KeyInfo)) {
				// A failed key-value check is only logged. The key is still copied into keyInfo
				// and added to the key list below.
				_logger.LogMessage ("Verify key value failed in create CMK key" + rsp.ToString (), Message.Severity.Error);
			}
        
			// copy newly created key
			keyInfo.Copy (rsp.WrappedKey);

			// add key to keyHandle
			keyHandle.DataUsageAuth = dataUsageAuth.AuthData;
			// keyInfo is the caller's object, now overwritten with the TPM's wrapped key. The
			// stored entry holds the plain usage secret, not the encrypted one that was sent.
			keyHandle.Key = keyInfo;
			keyHandle.Payload = TPM_PAYLOAD_TYPE._TPM_PAYLOAD_TYPE.TPM_PT_MIGRATE_RESTRICTED;
			// The new entry goes into _keyList with payload TPM_PT_MIGRATE_RESTRICTED; no handle
			// for a loaded key is assigned here.
			_keyList.Add (keyHandle);
		}
		return rsp.ReturnCode;
	}
		#endregion
	}
}
