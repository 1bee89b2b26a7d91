/*
 * Stores a fixed set of flags, a DURATION and a key-handle count that are given once at
 * construction and exposed through get-only properties. Three constructors build it. The two
 * shorter ones set the handle-in-request and handle-in-response flags to false and the key-handle
 * count to 0. No public member changes a value after construction, although derived classes can
 * reach the protected fields.
 */
using System;
using TpmOrdinals.DataEnum.TPM_CONSTANT;

namespace TpmUtils{
    /// <summary>
    /// The fields are protected rather than private, so only subclasses can alter an instance after
    /// it is built.
    /// </summary>
    public class TpmModes{
        /// <summary>
        /// Filled from the first constructor argument, which comes before auth1, so positional
        /// callers must pass auth2 first.
        /// </summary>
        protected bool _auth2;
        protected bool _auth1;
        protected bool _RQU;
        protected bool _optional;
        protected bool _noOwner;
        protected bool _physicalPresence;
        protected bool _PCRUseEnforced;
        protected bool _audit;
        /// <summary>
        /// This is the only setting that isn't a bool or a count; it is stored as given.
        /// </summary>
        protected DURATION _duration;
        protected bool _FipsChanges;
        protected bool _deactivated;
        protected bool _disabled;
        protected bool _POR;
        /// <summary>
        /// Stays false unless the 15- or 16-argument constructor is used.
        /// </summary>
        protected bool _handleInResp;
        protected bool _handleInReq;
        /// <summary>
        /// Stays 0 unless the 16-argument constructor is used.
        /// </summary>
        protected Int32 _numberKeyHandle;

        /// <summary>
        /// Takes 13 arguments; the three settings it omits get false, false and 0.
        /// </summary>
        public TpmModes(bool auth2, bool auth1, bool RQU, bool optional, bool noOwner, bool physicalPresence, bool PCRUseEnforced, bool audit, DURATION duration, bool FipsChanges, bool deactivated, bool disabled, bool POR) {
            _auth1 = auth1;
            _auth2 = auth2;
            _RQU = RQU;
            _optional = optional;
            _noOwner = noOwner;
            _physicalPresence = physicalPresence;
            _PCRUseEnforced = PCRUseEnforced;
            _audit = audit;
            _duration = duration;
            _FipsChanges = FipsChanges;
            _deactivated = deactivated;
            _disabled = disabled;
            _POR = POR;
            _handleInResp = false;
            _handleInReq = false;
            _numberKeyHandle = 0;
        }
        /// <summary>
        /// Adds the two handle flags, in the order handleInReq then handleInResp, and still leaves
        /// the key-handle count at 0.
        /// </summary>
        public TpmModes(bool auth2, bool auth1, bool RQU, bool optional, bool noOwner, bool physicalPresence, bool PCRUseEnforced, bool audit, DURATION duration, bool FipsChanges, bool deactivated, bool disabled, bool POR, bool handleInReq, bool handleInResp) {
            _auth1 = auth1;
            _auth2 = auth2;
            _RQU = RQU;
            _optional = optional;
            _noOwner = noOwner;
            _physicalPresence = physicalPresence;
            _PCRUseEnforced = PCRUseEnforced;
            _audit = audit;
            _duration = duration;
            _FipsChanges = FipsChanges;
            _deactivated = deactivated;
            _disabled = disabled;
            _POR = POR;
            _handleInReq = handleInReq;
            _handleInResp = handleInResp;
            _numberKeyHandle = 0;
        }
        /// <summary>
        /// Takes every setting; numberKeyHandle is stored as given, with no range check.
        /// </summary>
        public TpmModes(bool auth2, bool auth1, bool RQU, bool optional, bool noOwner, bool physicalPresence, bool PCRUseEnforced, bool audit, DURATION duration, bool FipsChanges, bool deactivated, bool disabled, bool POR, bool handleInReq, bool handleInResp, Int32 numberKeyHandle) {
            _auth1 = auth1;
            _auth2 = auth2;
            _RQU = RQU;
            _optional = optional;
            _noOwner = noOwner;
            _physicalPresence = physicalPresence;
            _PCRUseEnforced = PCRUseEnforced;
            _audit = audit;
            _duration = duration;
            _FipsChanges = FipsChanges;
            _deactivated = deactivated;
            _disabled = disabled;
            _POR = POR;
            _handleInReq = handleInReq;
            _handleInResp = handleInResp;
            _numberKeyHandle = numberKeyHandle;
        }

        /// <summary>
        /// The properties are listed in a different order from the constructor parameters; Auth1
        /// returns the second constructor argument.
        /// </summary>
        public bool Auth1 {
            get { return _auth1; }
        }
        public bool Auth2 {
            get { return _auth2; }
        }
        public bool RQU {
            get { return _RQU; }
        }
        public bool Optional {
            get { return _optional; }
        }
        public bool NoOwner {
            get { return _noOwner; }
        }
        public bool PhysicalPresence {
            get { return _physicalPresence; }
        }
        public bool PCRUseEnforced {
            get { return _PCRUseEnforced; }
        }
        public bool Audit {
            get { return _audit; }
        }
        public DURATION Duration {
            get { return _duration; }
        }
        public bool FipsChanges {
            get { return _FipsChanges; }
        }
        public bool Deactivated {
            get { return _deactivated; }
        }
        public bool Disabled {
            get { return _disabled; }
        }
        public bool POR {
            get { return _POR; }
        }
        public bool HandleInReq {
            get { return _handleInReq; }
        }
        public bool HandleInResp {
            get { return _handleInResp; }
        }
        /// <summary>
        /// Reports 0 for any instance built with one of the shorter constructors.
        /// </summary>
        public Int32 NumberKeyHandle {
            get { return _numberKeyHandle; }
        }
    }
}
