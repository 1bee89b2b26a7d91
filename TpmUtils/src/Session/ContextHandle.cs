/*
 * Holds one saved TPM context as a serializable object: the resource it came from, its session
 * type, the context blob and the blob's size. The resource is typed as object, so the XmlInclude
 * attributes name its two concrete types for XML serialization. Resource type 2 means a
 * SessionHandle and 4 a TransportSessionHandle, and both the value constructor and ToString branch
 * on that code.
 */
using System;
using System.Xml.Serialization;

using TpmOrdinals.DataStructure;
using TpmOrdinals.Utils;

namespace TpmUtils.Session
{
    /// <summary>
    /// This structure hold the context and it's attributes that
    /// resulter from TPM_SaveContext command
    /// </summary>
    [Serializable()]
    [XmlInclude(typeof(TransportSessionHandle))]
    [XmlInclude(typeof(SessionHandle))]
    public class ContextHandle
    {
        uint _resourceType;
        ushort _sessionType;
        object _resource;
        TPM_CONTEXT_BLOB _contextBlob;
        uint _contextSize;

        public ContextHandle()
        {
            // The default state is a session resource (type 2) with an empty SessionHandle, so the
            // type code and the stored object agree.
            _resourceType = 2;
            _sessionType = 1;
            _resource = new SessionHandle();
            _contextBlob = null;
            _contextSize = 0;
        }

        public ContextHandle(uint resourceType, ushort sessionType, object resource, TPM_CONTEXT_BLOB contextBlob,
            uint contextSize)
        {
            _resourceType = resourceType;
            _sessionType = sessionType;

            // The resource is copied through its own copy constructor, not shared. The cast
            // requires the object to match the type code, or an InvalidCastException is thrown.
            // For any code other than 2 or 4, _resource stays null.
            if (2 == resourceType)
                _resource = new SessionHandle((SessionHandle)resource);
            else if (4 == resourceType)
                _resource = new TransportSessionHandle((TransportSessionHandle)resource);

            _contextBlob = contextBlob;
            _contextSize = contextSize;
        }

        public uint ResourceType
        {
            get { return _resourceType; }
            set { _resourceType = value; }
        }

        public ushort SessionType
        {
            get { return _sessionType; }
            set { _sessionType = value; }
        }

        public object Resource
        {
            get { return _resource; }
            set { _resource = value; }
        }

        public TPM_CONTEXT_BLOB ContextBlob
        {
            get { return _contextBlob; }
            set { _contextBlob = value; }
        }

        public uint ContextSize
        {
            get { return _contextSize; }
            set { _contextSize = value; }
        }

        public override string ToString()
        {
            String output = string.Empty;
            output += "Resource Type : ";
            output += _resourceType.ToString();
            output += Common.NEW_LINE;
            // Resource type 1 prints no session type line.
            if (1 != _resourceType)  
            {
                output += "Session Type : ";
                output += Common.ProtocolIdOutput(_sessionType);
                output += Common.NEW_LINE;
            }
            output += "Resource :" ;
            output += Common.NEW_LINE;

            // Resource details are printed only for type 2 or 4; any other type prints just the
            // heading.
            if (2 == _resourceType)
                output += ((SessionHandle)_resource).ToString();
            else if (4 == _resourceType)
                output += ((TransportSessionHandle)_resource).ToString();

            output += Common.NEW_LINE;
            output += "Context Blob :";
            output += Common.NEW_LINE;
            output += _contextBlob.ToString() ;
            output += "Context Size : " ;
            output += _contextSize;
            output += Common.NEW_LINE;

            return(output);
        }
    }// END OF CLASS
}
