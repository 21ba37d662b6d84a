using Evvarix.Helpers;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Text;
using System.Timers;
using System.Threading.Tasks;

namespace BelvaBex
{
    /// <summary>
    /// Thrown during DALI addressing process, if an unexpected condition occured. 
    /// </summary>
    public class DALIAddressingException : Exception
    {
        public DALIAddressingException(String msg) : base(msg)
        { }
    }     

    /// <summary>
    /// Binary search, using delegates as abstraction to dali commands.
    /// The search will return all device adresses found, when there are no more
    /// attempts or all addresses were found. 
    /// </summary>   
    public class DALIBinarySearch
    {
        /// <summary>
        /// Compare work delegate...this is called to varify if all devices are &gt; or &lt;= given search address. 
        /// </summary>
        protected Func<UInt32, int> _compare;

        /// <summary>
        /// Withdraw work delegate, this is called when a device was found, with the address of the device.
        /// </summary>
        protected Func<UInt32, byte, UInt32> _withdraw;

        /// <summary>
        /// Counts bisection steps in the current Run.
        /// </summary>
        private int cntSteps;
        /// <summary>
        /// Holds the short addresses returned by the withdraw delegate, in the order they were
        /// found.
        /// </summary>
        public List<uint> foundSearchAddresses;

        //define delegates
        public OnBeforeNewSearchAddressDelegate OnBeforeNewSearchAddress;
        public OnDeviceFoundDelegate OnDeviceFound;

        //define cancel task
        protected CancellationTokenSource _tokenSource;
        protected CancellationToken _ct;

        #region constructors
        public DALIBinarySearch()
        {
            cntSteps = 0;
            _tokenSource = new CancellationTokenSource();
            _ct = _tokenSource.Token;            
            foundSearchAddresses = new List<UInt32>(64);
        }

        /// <summary>
        /// Both delegates must be non-null before Run is called.
        /// </summary>
        public DALIBinarySearch(Func<UInt32, int> Compare, Func<UInt32, byte, UInt32> Withdraw) : this()
        {            
            _compare = Compare;
            _withdraw = Withdraw;
        }

        #endregion

        #region methods
        /// <summary>
        /// Run the whole binarysearch addressing process. Returns the number of found devices.
        /// </summary>
        /// <param name="numToSearch">max number of devices to be addressed.</param>
        /// <param name="start">the start address</param>
        /// <param name="end">the end address, which is maximum DALI address range</param>
        /// <returns></returns>
        public Int32 Run(UInt32 numToSearch, UInt32 start, UInt32 end)
        {
            //init steps counter
            cntSteps = 0;            
                      
            if(_compare == null)
                throw new System.ArgumentException("\"Compare delegate\" must not be null!");

            if(_withdraw == null )
                throw new System.ArgumentException("\"Withdraw delegate\" must not be null!");

            // A DALIAddressingException or TaskCanceledException ends the search quietly. Run then
            // returns the number found so far.
            try
            { 
                // binary search n devices
                for (byte remaining = 0; remaining < numToSearch && !_ct.IsCancellationRequested; remaining++)
                {
                    // invoke new search address delegate
                    if (OnBeforeNewSearchAddress != null)
                        OnBeforeNewSearchAddress(end);

                    // compare result of call to delegate
                    if (_compare(end) > 0)
                    {
                        // try to search a new device with the binary search algorithm                        
                        BinarySearch(start, end, remaining);                        
                    }
                    else
                    {
                        // no more devices to address from this search range  (end)
                        throw(new DALIAddressingException("No more addresses found!"));
                    }
                }                
            }
            catch (DALIAddressingException )
            {
                //no special handling
            }
            catch (TaskCanceledException)
            {
                //timeout on wait for Busy Task
            }

            return (Int32)foundSearchAddresses.Count;
        }

        public virtual void Cancel()
        {
            _tokenSource.Cancel();
        }

        /// <summary>
        /// The actual binary search algorithm
        /// </summary>
        /// <param name="start">start of the remaining address range</param>
        /// <param name="end">end of the remaining address range</param>
        /// <param name="cnt">number of devices we are looking for to complete the search</param>
        private void BinarySearch(UInt32 start, UInt32 end, byte cnt)
        {
          
            //calculate bisect of address range
            UInt32 middle = (start + end) / 2;
            // Each recursion halves [start, end], so a 24-bit range takes about 24 compares per
            // device found.
            cntSteps++;

            if (OnBeforeNewSearchAddress != null)
                OnBeforeNewSearchAddress(middle);

            //check devices above bisect
            int cmp = _compare(middle);            

            // When start equals end, the range has narrowed to a single search address and the
            // device there is withdrawn.
            if (Math.Abs(end - start) > 0)
            {

                // A positive compare means some device's random address is at or below middle. The
                // search then keeps the lower half, otherwise it moves to the upper half.
                if (cmp >= 1)
                {
                    //devices with ShortAddress in range[start..middle] available
                    BinarySearch(start, middle, cnt);
                }
                else
                {
                    //no devices left in range [start..middle]. Search devices in upper half [middle..end]
                    BinarySearch(middle + 1, end, cnt);
                } 
            }
            else
            {
                // do withdraw, and pass the shortaddress to withdraw 
                UInt32 newShortAddress = _withdraw( start, cnt);

                //Set the foundAddress to list
                foundSearchAddresses.Add(newShortAddress);

                if(OnDeviceFound != null)
                    OnDeviceFound( (byte)newShortAddress ); 
            }
        }
        #endregion
    }
    
    /// <summary>
    /// Addresses devices on a DALI Line for Lunatone DALI Interface
    /// </summary>
    public class DALIAddressing : DALIBinarySearch
    {
        private LTLunatone _ccd;
        //logger
        private Logger _log;
        
        /// <summary>
        /// Caps the search count and the short-address range at 0..63.
        /// </summary>
        private const int MAX_DEVICES = 64; 

        /// <summary>
        /// maximum dali address range = 2^24
        /// </summary>
        private UInt32 MAX_SEARCH_ADDRESS = (UInt32)(Math.Pow(2, 24) - 1);

        //for performance -> helps us to minimize need for new search lowbyte, highbye and middle byte DA requests        
        private UInt32 _ActualSearchAddress;

        //define addressing task
        private Task _task;

        //state and properties
        public bool IsNewInstallation { get; set; }

        //delegates
        public OnFinishedAddressingDelegate OnFinishedAddressing;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ccd">Ref to the comcontrol used</param>
        /// <param name="newInstallation"></param>
        public DALIAddressing(LTLunatone ccd, bool newInstallation)
        {            
            IsNewInstallation = newInstallation;

            _ccd = ccd;

            //inject off hand delegates
            _compare = new Func<UInt32, int>(Compare);
            _withdraw = new Func<UInt32, byte, UInt32>(Withdraw);

            //get logger instance
            _log = Logger.GetInstance();

            //delegates
            this.OnBeforeNewSearchAddress += new OnBeforeNewSearchAddressDelegate(BeforeNewSearchAddress);
            this.OnDeviceFound += new OnDeviceFoundDelegate(DeviceFound);
            
            //init for performance reasons
            _ActualSearchAddress = 0;
        }   

 
        /// <summary>
        /// Sends a DALI COMPARE for the search address set before.
        /// </summary>
        /// <param name="searchAddress"></param>
        /// <returns></returns>
        private int Compare(uint searchAddress)
        {
            int ret = 0;

            // The searchAddress argument is not used. COMPARE answers for the search address that
            // BeforeNewSearchAddress last set.
            int state = _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_COMPARE, 0, 1, 0, 0);

            switch (state)
            {
                // A timeout maps to 99. That is positive, so the search treats it like a device
                // being present.
                case -3:
                    //timeout
                    ret = 99;
                    break;
                // A reply of 0xff means at least one device answered, which maps to 1. Any other
                // state maps to 0.
                case 0xff:
                    ret = 1;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Gets the next unused short address, programs it into the device found and withdraws this device.
        /// </summary>
        /// <param name="searchAddress">Decimal search address for which communication is performed.</param>
        /// <param name="cnt">Number of devices searched so far.</param>
        /// <returns>An unused short address</returns>
        private UInt32 Withdraw(UInt32 searchAddress, byte cnt)
        {
            byte address = GetNextFreeAddress();

            // the short address is sent as: Device Address (6 Bit) + 1 (1 Bit) 
            var shiftedShortaddress = (address << 1) + 1;
            _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_PROGRAMSHORTADDR, (Byte)shiftedShortaddress, 1, 0,0);
            _ccd.QueryShortAddress(address);
            _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_WITHDRAW, 0x00, 4, address,0);

            return address;
        }

        /// <summary>
        /// Returns the next free short address which is not used on the DALI line.
        /// </summary>
        /// <returns>Short address</returns>
        private byte GetNextFreeAddress()
        {
            // If all 64 addresses are taken, 0 is returned.
            byte ret = 0;
            DeviceData dd;
            for (byte i = 0; i < MAX_DEVICES; i++) 
            {
                // Returns the lowest address in 0..63 not yet in _ccd.Devices.
                if (!_ccd.Devices.TryGetValue(i, out dd))
                {
                    return i;
                } 
            }
            return ret;
        }  

        /// <summary>
        /// task based async method on Addressing 
        /// </summary>
        /// <returns></returns>
        public Task RunAsync()
        {
            // Returns null when no LTLunatone was given.
            if (_ccd != null)
            {
                _task = Task.Factory.StartNew(() =>
                               {
                                   DoAddressing();
                               }
                                   , _tokenSource.Token
                              );
            }
            return _task;
        } 

        public override void Cancel()
        {
            //cancel the async task autoaddressing
            _tokenSource.Cancel();

            //wait until task is completed
            _task.Wait(3000);
        }

        /// <summary>
        /// Encapsulates the complete DALI addressing
        /// </summary>
        private void DoAddressing()
        {
            try
            {
                // initialise all devices on a new installation, otherwise only devices without short address
                uint bc = (uint)( (IsNewInstallation) ? 0x00 : 0xff );
                _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_INITIALISE, bc, 1, 0, 0);

                if (IsNewInstallation)
                    _ccd.ReleaseBroadcast();

                // let the devices generate new random addresses before the search
                _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_RANDOMISE, 0x00, 1, 0, 0);

                // start addressing search and withdraw, taking note : MAX_SEARCH_ADDRESS IS NOT INCLUDED (!!!)               
                Run(MAX_DEVICES, 0x000000, MAX_SEARCH_ADDRESS);
            }
            catch(OperationCanceledException ore)
            {
                _log.Debug(ore.Message);
            }
            catch(Exception e)
            {
                _log.Error(e.Message);
            }
            finally
            {
                //we must take back control from this device
                _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_TERMINATE, 0x00, 1, 0, 0);
            }

            //call back subscriber 
            if (OnFinishedAddressing != null)
                OnFinishedAddressing(foundSearchAddresses);

        }

        /// <summary>
        /// Before search address delegate, is called when new search address is 
        /// set during binary search algorithm
        /// </summary>
        /// <param name="newSearchaddress"></param>
        private void BeforeNewSearchAddress(UInt32 newSearchaddress)
        {
            // BitConverter gives the low byte at index 0 on little-endian machines. Only the bytes
            // that changed are sent. Example: 0x7FFFFF -> 0x3FFFFF sends only the high byte.
            // Because _ActualSearchAddress starts at 0, the first call with 0xFFFFFF sends all
            // three bytes.
            byte[] bytesNew = BitConverter.GetBytes(newSearchaddress);
            byte[] bytesOld = BitConverter.GetBytes(_ActualSearchAddress);           

            // set a new search address low byte
            if (bytesNew[0] != bytesOld[0])
                _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_SEARCHADDRL, bytesNew[0], 1, 0, 0);

            // set a new search address middle byte
            if (bytesNew[1] != bytesOld[1])
                _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_SEARCHADDRM, bytesNew[1], 1, 0, 0);

            // set a new search address high byte
            if (bytesNew[2] != bytesOld[2])
                _ccd.SendDALIData((uint)Lunatone.DALICommands.CMD_SEARCHADDRH, bytesNew[2], 1, 0, 0);

            // The cache must follow every change, or later byte comparisons would skip bytes the
            // devices still need.
            _ActualSearchAddress = newSearchaddress;
        }

        private void DeviceFound(byte address)
        {
            _ccd.AddDevice(address);
        }   
    }
}
