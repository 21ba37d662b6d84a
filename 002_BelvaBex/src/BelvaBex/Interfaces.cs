/*
 * Declares the callback signatures and contracts the device layer is programmed against:
 * connection lifecycle, scene and group management, colour and brightness commands, identify,
 * network joining and temperature reads. The delegates only fix the shapes of events, and the
 * interfaces fix method signatures and their defaults, with no behaviour. Device addresses appear
 * as ushort in the callbacks and in the IGroup dictionaries but as uint in the command methods, so
 * code that maps one onto the other has to narrow the value.
 */
using Evvarix.Helpers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;

namespace BelvaBex
{
    /// <summary>
    /// Each delegate only fixes a callback signature; which object raises it, and on which thread,
    /// is up to the classes that invoke it.
    /// </summary>
    public delegate void LapseTimeElapsedDelegate(object sender, DateTime ActualTime);
    public delegate void OnBeforeNewSearchAddressDelegate(uint searchAddress);
    public delegate void OnBeforeNextSceneDelegate(Scene s);
    public delegate void OnBeforeNextSceneSettingDelegate(Scene sc, SceneSettings s, IList<int> groups);
    /// <summary>
    /// OnDeviceAnnouncedDelegate and OnDeviceLeaveDelegate have the same parameter list, so one
    /// handler method can be subscribed to both.
    /// </summary>
    public delegate void OnDeviceAnnouncedDelegate(ushort wAddress, DeviceData data, int totalCnt);
    public delegate void OnDeviceFoundDelegate(byte shortAddress);
    public delegate void OnDeviceLeaveDelegate(ushort wAddress, DeviceData data, int totalCnt);
    public delegate void OnErrorDelegate(ushort ClusterID, ushort SourceAddress, byte Cmd, byte Status, string Msg);
    public delegate void OnFileChangedDelegate(object sender);
    /// <summary>
    /// Short addresses arrive here as a List of uint, while OnDeviceFoundDelegate reports a single
    /// one as a byte.
    /// </summary>
    public delegate void OnFinishedAddressingDelegate(List<uint> foundShortAddreses);
    public delegate void OnNewBindingTableDelegate(ushort SourceAddress, List<BindingTableEntry> e);
    public delegate void OnNewDataDelegate(ushort wAddress, DeviceData data);
    public delegate void OnNewScenesDelegate(Scenes s);
    public delegate void OnNewSequencesDelegate(Sequences s);
    public delegate void OnPauseDelegate(SequencePlayer l, Sequence s);
    public delegate void OnPermitJoinDelegate(bool AssociationPermit);
    public delegate void OnReloadDelegate(object sender);
    public delegate void OnSequenceStoppedDelegate(Sequence s);
    public delegate void OnStartDelegate(SequencePlayer l, Sequence s);
    public delegate void OnStopDelegate(SequencePlayer l, Sequence s);

    /// <summary>
    /// Internal, so only code in this assembly can implement or call it. Each operation reports its
    /// outcome as an int, and both flags have public setters, so callers as well as implementations
    /// can change them.
    /// </summary>
    internal interface IDeviceConnection
    {
        int Initialize(string ip_or_com);

        int getDeviceCount();

        DeviceDiscoverResult Discover();

        int Connect(int id);

        int Disconnect();

        int Shutdown();

        bool isConnected { get; set; }
        bool isInitialized { get; set; }
    }

    public interface IScene
    {
        /// <summary>
        /// Every method defaults m to BROADCAST. C# takes an optional parameter's default from the
        /// type named at the call site, so a call through IScene uses BROADCAST even if an
        /// implementation declares a different default.
        /// </summary>
        bool AddScene(uint address, uint grpid, byte sceneid, DT8LampState state, DestinationMode m = DestinationMode.BROADCAST);
        DT8LampState ViewScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.BROADCAST);
        bool RemoveScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.BROADCAST);
        bool RemoveAllScenes(uint address, uint grpid, DestinationMode m = DestinationMode.BROADCAST);
        bool StoreScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.BROADCAST);
        bool RecallScene(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.BROADCAST);
        bool GetSceneMembership(uint address, uint grpid, byte sceneid, DestinationMode m = DestinationMode.BROADCAST);
    }

    public interface IGroup
    {
        /// <summary>
        /// Group ids are ushort in this interface, while the IScene methods take grpid as uint.
        /// </summary>
        bool CreateGroup(ushort id, string name);
        bool RemoveGroup(ushort id);
        bool AddToGroup(uint address, ushort groupid, string groupname);
        bool RemoveFromGroup(uint address, ushort groupid);
        bool RemoveFromAllGroups(uint address);
        bool GetGroups(uint address);
        bool ViewGroup(uint address, ushort grpid);
        ObservableConcurrentDictionary<ushort, DeviceData> Devices { get; }
        ObservableConcurrentDictionary<ushort, Group> Groups { get; }
    }

    public interface IColorControl
    {
        uint Broadcast_Address { get; set; }
        /// <summary>
        /// EndPoint defaults to 0xff and m to BROADCAST on every setter. The two setBrightness
        /// overloads are told apart by the type of their second argument: a Byte level, or a string
        /// read together with its unit string.
        /// </summary>
        void setBrightness(uint groupid, Byte b, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        void setXy(uint groupid, CIECoords cie, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        void setCCT(uint groupid, float CCT, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        void setMired(uint groupid, float Mirek, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        void setRGB(uint groupid, Byte[] rgb, UInt16 fadetime, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        void setBrightness(uint groupid, string brightnessAsString, UInt16 fadetime, string UnitOfBrightness, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        void setCCTBrightness(uint groupid, float CCT, string brightnessAsString, UInt16 fadetime, string UnitOfBrightness, string Comment, DestinationMode m = DestinationMode.BROADCAST, byte EndPoint = 0xff);
        /// <summary>
        /// bool? has three states, so null is distinct from false and has to be handled separately
        /// from it.
        /// </summary>
        bool? IsFirstScene { get; set; }
    }

    public interface IIdentify
    {
        /// <summary>
        /// Unlike the other interfaces here, Identify defaults m to NONE, not BROADCAST.
        /// </summary>
        void Identify(uint groupid, int timeInSecs, DestinationMode m = DestinationMode.NONE);
    }

    public interface INetworkSetup
    {
        int PermitJoinTime { get; }
        bool AssociationPermit { get; }
        void PermitJoin(bool permit);
        void ReleaseDevice(ushort shortaddress);
        void ReleaseAllDevices();
    }

    public interface IGetDeviceTemperature
    {
        float getTemperature(uint address, int SensorId = -1); //typically one device has three temperature sensors (sensor ids): ForwardVoltage, PMIC, LED temperature - -1 means as much as possible
    }
}
