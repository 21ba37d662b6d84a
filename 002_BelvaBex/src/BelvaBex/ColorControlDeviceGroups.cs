using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Timers;
using Microsoft.Win32.SafeHandles;

namespace BelvaBex
    {
    /// <summary>
    /// Base for controllers that keep devices and groups in memory and persist them as one JSON
    /// file per entry in hidden folders under the working directory.
    /// </summary>
    public abstract class ColorControlDeviceGroups:ColorControlDevice,IGroup,INetworkSetup
        {

        /// <summary>
        /// Relative paths, so the stored files follow the process working directory, not the
        /// executable location.
        /// </summary>
        protected string GROUPS_DIRECTORY = @".\.groups";
        protected string DEVICES_DIRECTORY = @".\.devices";
       
        /// <summary>
        /// Keyed by short address; a second device with the same address is dropped by TryAdd
        /// rather than replacing the first.
        /// </summary>
        protected System.Collections.Concurrent.ObservableConcurrentDictionary<UInt16, DeviceData> _devices= new System.Collections.Concurrent.ObservableConcurrentDictionary<UInt16, DeviceData>() ;
        protected System.Collections.Concurrent.ObservableConcurrentDictionary<UInt16, Group> _groups = new System.Collections.Concurrent.ObservableConcurrentDictionary<UInt16, Group>();
       
        protected ColorControlDeviceGroups()
            {
            }

        #region Abstract
        /// <summary>
        /// Adds a device to a group.
        /// </summary>
        /// <param name="groupname">Group name.</param>

        public abstract bool AddToGroup(uint address, UInt16 groupid,string groupname);
        
        /// <summary>
        /// Removes a device from a group.
        /// </summary>
        public abstract bool RemoveFromGroup(uint address, UInt16 groupid);


        /// <summary>
        /// Removes a device from all groups.
        /// </summary>
        public abstract bool RemoveFromAllGroups(uint address);

        /// <summary>
        /// Reads the groupIDs this device belongs to.
        /// </summary>
        public abstract bool GetGroups(uint address);


        /// <summary>
        /// Queries a group assigned to this control gear.
        /// </summary>
        public abstract bool ViewGroup(uint address, UInt16 grpid);
        
        /// <summary>
        /// Opens or closes the bridge for new devices.
        /// </summary>
        public abstract void PermitJoin(bool permit);


        /// <summary>
        /// Releases the device and all resources assocated.
        /// </summary>
        /// <param name="shortaddress">Device address</param>
        public abstract void ReleaseDevice(UInt16 shortaddress);

        /// <summary>
        /// Releases all devices and all resources associated with them.
        /// </summary>
        public abstract void ReleaseAllDevices();
        
        
         /// <summary>
        /// Fires when a new device announced itself
        /// </summary>
        public OnDeviceAnnouncedDelegate OnDeviceAnnounced = null;

        public OnDeviceLeaveDelegate OnDeviceLeave = null;

        public OnNewDataDelegate OnNewData = null;

        public OnPermitJoinDelegate OnPermitJoin = null;

        public OnErrorDelegate OnZCLError = null;

        #endregion

        public System.Collections.Concurrent.ObservableConcurrentDictionary<UInt16, DeviceData> Devices { get { return _devices; } }
        public System.Collections.Concurrent.ObservableConcurrentDictionary<UInt16, Group> Groups { get {return _groups; } }
        
        public bool AssociationPermit { get {return _AssociationPermit;} protected set {_AssociationPermit = value;}  } // permits bridge to accept new devices
        public int PermitJoinTime {
            get {
                return _permitJoinTime;
            }
            // The cast to byte keeps only the low eight bits, so 300 is stored as 44 and any value
            // above 255 wraps.
            private set {
                _permitJoinTime = (byte)value;
            }
        }

        protected bool _AssociationPermit = false;
        protected System.Timers.Timer _timer = null;
        protected byte _permitJoinTime = 0;
        protected DateTime _permitJoinTimeEnds = DateTime.MinValue;
        

        #region IGroup

        /// <summary>
        /// Returns false without changing anything when the id already exists, which LoadGroups
        /// uses to detect a missing broadcast group.
        /// </summary>
        public virtual bool CreateGroup(UInt16 id, string name)
            {
            return Groups.TryAdd(id, new Group(id, name));
            }

        /// <summary>
        /// The broadcast group is refused before any removal. The group file is deleted only when
        /// RemoveFromGroup succeeds, so on failure the group leaves memory but its file stays and
        /// comes back on the next LoadGroups.
        /// </summary>
        public virtual bool RemoveGroup(UInt16 id)
            {
            if (id == _broadcast_address) throw new ArgumentOutOfRangeException("Broadcast group cannot be deleted!");
           
            Group g;
            bool res = Groups.TryRemove(id, out g);
            if (res)
                {
                if (RemoveFromGroup(Broadcast_Address, id))
                    {
                    string flname = GROUPS_DIRECTORY + @"\" + g.ID.ToString();
                    if (System.IO.File.Exists(flname)) System.IO.File.Delete(flname);
                    }            
                }
           return res;
            }

        #region storage

        /// <summary>
        /// Any IO or serialization error reaches the caller; a failure part way can leave the
        /// folder emptied or only partly rewritten.
        /// </summary>
        public virtual void SaveGroups()
            {
            try
                {
                // save all (even broadcast group)
                if (!System.IO.Directory.Exists(GROUPS_DIRECTORY)) System.IO.Directory.CreateDirectory(GROUPS_DIRECTORY).Attributes |= System.IO.FileAttributes.Hidden;
                // clean up first
                foreach (string s in System.IO.Directory.EnumerateFiles(GROUPS_DIRECTORY))
                    {
                    System.IO.File.Delete(s);
                    }

                foreach (Group g in Groups.Values)
                    {
                   LTExtensions.Serialize<Group>(g, GROUPS_DIRECTORY+ @"\" + g.ID.ToString());
                    }
                }
            catch (Exception) { throw; }
            }

        /// <summary>
        /// Entries already in memory win over files with the same ID. A file that fails to
        /// deserialize throws out of this method, and no group after it is loaded.
        /// </summary>
        public virtual void LoadGroups()
            {

            if (System.IO.Directory.Exists(GROUPS_DIRECTORY))
                {
                foreach (string s in System.IO.Directory.EnumerateFiles(GROUPS_DIRECTORY))
                    {
                    Group gr = LTExtensions.Deserialize<Group>(s);
                    Groups.TryAdd(gr.ID, gr);
                    }
                }
            
            // if broadcast group did not exist - create it
           if (CreateGroup((UInt16)_broadcast_address, "Broadcast"))
                {
                foreach (DeviceData dd in _devices.Values)
                    {
                    Groups[(UInt16)_broadcast_address].Devices.Add(dd.Address); // add all device into it
                    }
                }
                    
            }

        /// <summary>
        /// Same wipe-then-write pattern as SaveGroups, with errors passed on; files are named by
        /// the hex form of the address.
        /// </summary>
        public virtual void SaveDevices()
            {
            try
                {
                if (!System.IO.Directory.Exists(DEVICES_DIRECTORY)) System.IO.Directory.CreateDirectory(DEVICES_DIRECTORY).Attributes |= System.IO.FileAttributes.Hidden;
                // clean up first
                foreach (string s in System.IO.Directory.EnumerateFiles(DEVICES_DIRECTORY))
                    {
                    System.IO.File.Delete(s);
                    }

                foreach (DeviceData d in _devices.Values)
                    {
                    LTExtensions.Serialize<DeviceData>(d, DEVICES_DIRECTORY + @"\" + d.AddressHex);
                    }
                }
            catch (Exception) { throw; }
            }

        /// <summary>
        /// Like the save methods this passes errors on, so a corrupt file throws to the caller.
        /// </summary>
        public virtual void LoadDevices()
            {
            if (System.IO.Directory.Exists(DEVICES_DIRECTORY))
                {
                foreach (string f in System.IO.Directory.EnumerateFiles(DEVICES_DIRECTORY))
                    {
                    DeviceData dev = LTExtensions.Deserialize<DeviceData>(f);
                    _devices.TryAdd(dev.Address, dev);
                    }
                }
            }
        #endregion
        #endregion
        }
    }
