/*
 * Wraps one DBHelper and exposes typed get, create, update and delete calls for each stored type,
 * plus a few filtered queries. The stored types are push messages, device servers, desired
 * temperature settings, devices, device types, inputs/outputs with their types and subtypes,
 * settings and logic. Every method forwards straight to the helper held in itemDatabase, which the
 * constructor creates, so a DBAdmin needs no further setup once built. Return values come back
 * from DBHelper unchanged. The only logic of its own is GetMissingSignalIndex, which combines two
 * helper queries to pick a free signal index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace pribeRo
{
    public class DBAdmin
    {
        /// <summary>
        /// The single helper every method here calls; it is set once in the constructor and never
        /// replaced.
        /// </summary>
        DBHelper itemDatabase;

        public DBAdmin()
        {
            // Each DBAdmin builds its own DBHelper, so two DBAdmin objects do not share a helper
            // instance.
            itemDatabase = new DBHelper();
        }

        // OneSignalMessages
        public IEnumerable<OneSignalMessages> GetMessages()
        {
            // Returns every stored OneSignalMessages record as the helper yields it, with no
            // filtering or ordering added here.
            return itemDatabase.GetObjects<OneSignalMessages>();
        }

        public int CreateMessage(OneSignalMessages item)
        {
            // The int passed back is whatever CreateObject returns; the same holds for every
            // Create, Update and Delete method below.
            return itemDatabase.CreateObject<OneSignalMessages>(item);
        }

        public int DeleteMessage(int id)
        {
            return itemDatabase.DeleteObject<OneSignalMessages>(id);
        }

        public void DeleteAllMessages()
        {
            // Unlike DeleteMessage this returns nothing, so callers get no result value back from
            // a bulk delete.
            itemDatabase.DeleteAllObjects<OneSignalMessages>();
        }



        //device server

        public DeviceServer GetDeviceServer(int id)
        {
            return itemDatabase.GetObject<DeviceServer>(id);
        }


        public int CreateDeviceServer(DeviceServer deviceServer)
        {
            return itemDatabase.CreateObject<DeviceServer>(deviceServer);
        }

        public int UpdateDeviceServer(DeviceServer deviceServer)
        {
            return itemDatabase.UpdateObject<DeviceServer>(deviceServer);
        }

        public DeviceServer GetServerUrlForDeviceSerial(string deviceSerial)
        {
            // Despite the method name, this returns the whole DeviceServer record matched by the
            // device serial, not just a URL string.
            return itemDatabase.GetServerForDeviceSerial<DeviceServer>(deviceSerial);
        }



        //desired temperature settings
        public DesiredTemperatureSettings GetDesiredTemperatureSettings(int id)
        {
            return itemDatabase.GetObject<DesiredTemperatureSettings>(id);
        }


        public int CreateDesiredTemperatureSettings(DesiredTemperatureSettings settings)
        {
            return itemDatabase.CreateObject<DesiredTemperatureSettings>(settings);
        }

        public int UpdateDesiredTemperatureSettings(DesiredTemperatureSettings settings)
        {
            return itemDatabase.UpdateObject<DesiredTemperatureSettings>(settings);
        }

        public DesiredTemperatureSettings GetDesiredTemperatureSettingsDevice(string deviceSerial, int logicId)
        {
            // Looks up settings by device serial and logic id, the pair stored in
            // DesiredTemperatureSettings.DeviceSerial and LogicId, rather than by the row Id used
            // in GetDesiredTemperatureSettings.
            return itemDatabase.GetTemperatureSettings<DesiredTemperatureSettings>(deviceSerial, logicId);
        }



        //Device
        public Device GetDevice(int id)
        {
           return itemDatabase.GetObject<Device>(id);
        }

        public Device GetDeviceByRowId(int rowId)
        {
            // Looks up a device through a dedicated helper query by row id, separate from the
            // GetObject lookup that GetDevice uses.
            return itemDatabase.GetDeviceByRowId<Device>(rowId);
        }

        public Device GetDeviceBySerialNumber(int serialNumber)
        {
            return itemDatabase.GetDeviceBySerialNumber<Device>(serialNumber);
        }

        public IEnumerable<Device> GetFirstDevices()
        {
            // Returns the same full sequence as GetDevices, since both call GetObjects<Device>
            // with no limit; the other GetFirst methods below behave the same way for their types.
            return itemDatabase.GetObjects<Device>();
        }

        public IEnumerable<Device> GetDevices()
        {
            return itemDatabase.GetObjects<Device>();
        }


        public int CreateDevice(Device item)
        {
            return itemDatabase.CreateObject<Device>(item);
        }

        public int UpdateDevice(Device item)
        {
            return itemDatabase.UpdateObject<Device>(item);
        }

        public int DeleteDevice(int id)
        {
            return itemDatabase.DeleteObject<Device>(id);
        }

        public void DeleteAllDevices()
        {
            itemDatabase.DeleteAllObjects<Device>();
        }



        //DeviceType
        public DeviceType GetDeviceType(int id)
        {
            return itemDatabase.GetObject<DeviceType>(id);
        }

        public IEnumerable<DeviceType> GetFirstDeviceTypes()
        {
            // As with devices, this returns the same sequence as GetDeviceTypes.
            return itemDatabase.GetObjects<DeviceType>();
        }

        public IEnumerable<DeviceType> GetDeviceTypes()
        {
            return itemDatabase.GetObjects<DeviceType>();
        }


        public int CreateDeviceType(DeviceType item)
        {
            return itemDatabase.CreateObject<DeviceType>(item);
        }

        public int UpdateDeviceType(DeviceType item)
        {
            return itemDatabase.UpdateObject<DeviceType>(item);
        }

        public int DeleteDeviceType(int id)
        {
            return itemDatabase.DeleteObject<DeviceType>(id);
        }

        public void DeleteAllDeviceTypes()
        {
           itemDatabase.DeleteAllObjects<DeviceType>();
        }



        //InputOutput
        public InputOutput GetInputOutput(int id)
        {
            return itemDatabase.GetObject<InputOutput>(id);
        }

        public IEnumerable<InputOutput> GetFirstInputOutputs()
        {
            // Same sequence as GetInputOutputs; both call GetObjects<InputOutput>.
            return itemDatabase.GetObjects<InputOutput>();
        }

        public IEnumerable<InputOutput> GetInputOutputs()
        {
            return itemDatabase.GetObjects<InputOutput>();
        }


        public int CreateInputOutput(InputOutput item)
        {
            return itemDatabase.CreateObject<InputOutput>(item);
        }

        public int UpdateInputOutput(InputOutput item)
        {
            return itemDatabase.UpdateObject<InputOutput>(item);
        }

        public int DeleteInputOutput(int id)
        {
            return itemDatabase.DeleteObject<InputOutput>(id);
        }

        public void DeleteAllInputOutputs()
        {
            itemDatabase.DeleteAllObjects<InputOutput>();
        }

        public IEnumerable<InputOutput> GetInputOutputsForDevice(int deviceId)
        {
            // Returns only the inputs/outputs that the helper matches to deviceId.
            return itemDatabase.GetInputsOutputsWhereDevice<InputOutput>(deviceId);
        }

        public int GetLastSignalNumberByTypeForDevice(int deviceId, int inputOutputType)
        {
            // Feeds GetMissingSignalIndex, which uses this value to bound its search range.
            return itemDatabase.GetLastSignalNumber<InputOutput>(deviceId, inputOutputType);
        }

        public int GetMissingSignalIndex(int deviceId, int inputOutputType)
        {
            // Finds the lowest signal index not yet used. Range(0, last + 2) yields 0 through last
            // + 1, Except removes the used indexes for this device and type, and ElementAt(0)
            // takes the smallest one left. Example: last 3 and used {0, 1, 3} give range {0..4}
            // and leftovers {2, 4}, so the result is 2. With used {0, 1, 2, 3} the result is 4,
            // one past the last. If every candidate is used, or last + 2 is 0, ElementAt(0) throws
            // ArgumentOutOfRangeException. A smaller last makes Range throw.
            return Enumerable.Range(0, GetLastSignalNumberByTypeForDevice(deviceId, inputOutputType) + 2).Except(itemDatabase.GetUsedSignalIndexes<InputOutput>(deviceId, inputOutputType).ToList()).ToList().ElementAt(0);
        }

        public InputOutput GetInputOutputByPosition(int deviceId, int position)
        {
            // Selects the input/output at a given position within the device, as the helper
            // matches it.
            return itemDatabase.GetInputOutputWherePositionInApp<InputOutput>(deviceId, position);
        }

        public InputOutput GetInputOutputBySignalId(int deviceId, int signal, int typeId)
        {
            // Needs device, signal and type id together, since GetMissingSignalIndex allocates
            // indexes per type, so one signal number can recur under different types.
            return itemDatabase.GetInputOutputWhereSignal<InputOutput>(deviceId, signal, typeId);
        }


        //InputOutputType
        public InputOutputType GetInputOutputType(int id)
        {
            return itemDatabase.GetObject<InputOutputType>(id);
        }

        public IEnumerable<InputOutputType> GetFirstInputOutputTypes()
        {
            return itemDatabase.GetObjects<InputOutputType>();
        }

        public IEnumerable<InputOutputType> GetInputOutputTypes()
        {
            return itemDatabase.GetObjects<InputOutputType>();
        }


        public int CreateInputOutputType(InputOutputType item)
        {
            return itemDatabase.CreateObject<InputOutputType>(item);
        }

        public int UpdateInputOutputType(InputOutputType item)
        {
            return itemDatabase.UpdateObject<InputOutputType>(item);
        }

        public int DeleteInputOutputType(int id)
        {
            return itemDatabase.DeleteObject<InputOutputType>(id);
        }

        public void DeleteAllInputOutputTypes()
        {
            itemDatabase.DeleteAllObjects<InputOutputType>();
        }

        //InputOutputSubType
        public InputOutputSubType GetInputOutputSubType(int id)
        {
            return itemDatabase.GetObject<InputOutputSubType>(id);
        }

        public IEnumerable<InputOutputSubType> GetFirstInputOutputSubTypes()
        {
            return itemDatabase.GetObjects<InputOutputSubType>();
        }

        public IEnumerable<InputOutputSubType> GetInputOutputSubTypes()
        {
            return itemDatabase.GetObjects<InputOutputSubType>();
        }


        public int CreateInputOutputSubType(InputOutputSubType item)
        {
            return itemDatabase.CreateObject<InputOutputSubType>(item);
        }

        public int UpdateInputOutputSubType(InputOutputSubType item)
        {
            return itemDatabase.UpdateObject<InputOutputSubType>(item);
        }

        public int DeleteInputOutputSubType(int id)
        {
            return itemDatabase.DeleteObject<InputOutputSubType>(id);
        }

        public void DeleteAllInputOutputSubTypes()
        {
            itemDatabase.DeleteAllObjects<InputOutputSubType>();
        }

        public IEnumerable<InputOutputSubType> GetAllSubTypeWhereType(int inputoutputType)
        {
            // Returns the subtypes the helper links to the given input/output type id.
            return itemDatabase.GetInputsOutputsSubTypeWhere<InputOutputSubType>(inputoutputType);
        }

        //Settingses
        public Settings GetSettings(int id)
        {
            return itemDatabase.GetObject<Settings>(id);
        }

        public IEnumerable<Settings> GetFirstSettings()
        {
            return itemDatabase.GetObjects<Settings>();
        }

        public IEnumerable<Settings> GetSettingses()
        {
            return itemDatabase.GetObjects<Settings>();
        }


        public int CreateSettings(Settings item)
        {
            return itemDatabase.CreateObject<Settings>(item);
        }

        public int UpdateSettings(Settings item)
        {
            return itemDatabase.UpdateObject<Settings>(item);
        }

        public int DeleteSettings(int id)
        {
            return itemDatabase.DeleteObject<Settings>(id);
        }

        public void DeleteAllSettings()
        {
            itemDatabase.DeleteAllObjects<Settings>();
        }

        //Logic
        public Logic GetLogic(int id)
        {
            return itemDatabase.GetObject<Logic>(id);
        }

        public IEnumerable<Logic> GetFirstLogic()
        {
            return itemDatabase.GetObjects<Logic>();
        }

        public IEnumerable<Logic> GetLogics()
        {
            return itemDatabase.GetObjects<Logic>();
        }

        public IEnumerable<Logic> GetLogicForDeviceOfType(int deviceId, int logictype)
        {
            // The Logic queries narrow step by step: by device and logic type here, then also by
            // signal or by control output in the next two methods.
            return itemDatabase.GetLogicWhereDeviceAndType<Logic>(deviceId, logictype);
        }

        public IEnumerable<Logic> GetLogicForDeviceOfTypeAndSignal(int deviceId, int logictype, int signalId)
        {
            return itemDatabase.GetLogicWhereDeviceAndTypeAndSignal<Logic>(deviceId, logictype, signalId);
        }

        public IEnumerable<Logic> GetLogicForDeviceOfTypeAndControlOutput(int deviceId, int logictype, int outputId)
        {
            return itemDatabase.GetLogicWhereDeviceAndTypeAndControlOutput<Logic>(deviceId, logictype, outputId);
        }

        public int CreateLogic(Logic item)
        {
            return itemDatabase.CreateObject<Logic>(item);
        }

        public int UpdateLogic(Logic item)
        {
            return itemDatabase.UpdateObject<Logic>(item);
        }

        public int DeleteLogic(int id)
        {
            return itemDatabase.DeleteObject<Logic>(id);
        }

        public void DeleteAllLogics()
        {
            itemDatabase.DeleteAllObjects<Logic>();
        }

        public IEnumerable<Logic> GetAllLogicForDevice(int deviceId)
        {
            // Returns all logic for a device regardless of type, unlike GetLogicForDeviceOfType.
            return itemDatabase.GetLogicWhereDevice<Logic>(deviceId);
        }

        public int GetLastLogicIndex(int deviceId, int logicType)
        {
            // Passes the helper's last index for this device and logic type straight through;
            // unlike signals, no free-slot search is done here.
            return itemDatabase.GetLastLogicIndex<Logic>(deviceId, logicType);
        }
    }
}
