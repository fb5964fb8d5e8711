using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace pribeRo
{
    public class DBHelper
    {
		    // provide locker for threading
		    static object locker = new object();
		    // declare database connection
		    static SQLite.SQLiteConnection database;

        //constructor
		    public DBHelper()
		    {
			      // open database
			      string path = DependencyService.Get<IFileHelper>().GetLocalFilePath("dataBase.db3");
			      // The connection is static, so each new DBHelper replaces the one every instance
			      // shares. The true argument makes sqlite-net store DateTime values as ticks.
			      database = new SQLite.SQLiteConnection(path,true);


			      // create tables
			      database.CreateTable<Device>();
            database.CreateTable<DeviceType>();
			      database.CreateTable<InputOutput>();
			      database.CreateTable<InputOutputSubType>();
			      database.CreateTable<InputOutputType>();
            database.CreateTable<Settings>();
            database.CreateTable<Logic>();
            database.CreateTable<OneSignalMessages>();
            database.CreateTable<DeviceServer>();
            database.CreateTable<DesiredTemperatureSettings>();
		    }

		    // get all table rows
		    public IEnumerable<T> GetObjects<T>() where T : IObject,new()
		    {
			      lock (locker)
			      {
				        // ToList runs the query while the lock is held. A deferred query returned
				        // from here would run later, outside the lock.
				        return (from i in database.Table<T>() select i).ToList();
			      }
		    }

		    // get temperature settings for device by serial
		    public DesiredTemperatureSettings GetTemperatureSettings<T>(string deviceSerial, int LogicId) where T : DesiredTemperatureSettings,new()
		    {
			      lock (locker)
			      {
				        // Returns null when there is no match. If several rows match, only the
				        // first is used.
				        return database.Table<T>().Where(x => x.DeviceSerial == deviceSerial && x.LogicId == LogicId).FirstOrDefault();
			      }
		    }

        // get sever by device serial
        public DeviceServer GetServerForDeviceSerial<T>(string deviceSerial) where T : DeviceServer, new()
        {
          lock (locker)
          {
            return database.Table<T>().Where(x => x.DeviceSerial == deviceSerial).FirstOrDefault();
          }
        }

        // get sever by device Id
        public DeviceServer GetServerForDeviceId<T>(int deviceId) where T : DeviceServer, new()
        {
          lock (locker)
          {
            return database.Table<T>().Where(x => x.DeviceId == deviceId).FirstOrDefault();
          }
        }

        //Get inputs/outputs rows that belongs to a specific device
        public IEnumerable<T> GetInputsOutputsWhereDevice<T>(int deviceId) where T : IObject, new()
        {
            lock (locker)
            {
                // The table name is fixed here, so T must map to InputOutput rows whatever type is
                // passed.
                return database.Query<T>("SELECT * FROM " + "InputOutput" + " WHERE " + "DeviceId"
                          + " =" + deviceId);
            }
        }

        // get last signal number for specific device id and signal type
        public int GetLastSignalNumber<T>(int deviceId, int typeOfInputOutput) where T : InputOutput, new()
        {
            lock (locker)
            {
                try
                {
                    // Max throws when no rows match, so a device with no inputs/outputs of this
                    // type gives 0. Any other failure also gives 0, so callers cannot tell the two
                    // cases apart.
                    return database.Table<T>().Where(x => x.DeviceId == deviceId && x.TypeId == typeOfInputOutput).Max(x => x.Signal);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        // get all used signal indexes for specific device id and signal type
        public IEnumerable<int> GetUsedSignalIndexes<T>(int deviceId, int typeOfInputOutput) where T : InputOutput, new()
        {
            lock (locker)
            {
                // These are the signal numbers already in use, unordered and possibly repeated.
                // Callers look for gaps in them themselves.
                return (from i in database.Table<T>().Where(x => x.DeviceId == deviceId && x.TypeId == typeOfInputOutput) select i.Signal).ToList();
            }
        }

        // get input/output object where position id and device id 
        public InputOutput GetInputOutputWherePositionInApp<T>(int deviceId, int position) where T : InputOutput, new()
        {
            lock (locker)
            {
                return database.Table<T>().Where(x => x.DeviceId == deviceId && x.PositionIndexInApp == position).FirstOrDefault();
            }
        }

        // get input/output object where signal id, device id, type id
        public InputOutput GetInputOutputWhereSignal<T>(int deviceId, int signal, int typeId) where T : InputOutput, new()
        {
            lock (locker)
            {
                try
                {
                    // Returns null both when nothing matches and when the query fails.
                    return database.Query<T>("SELECT * FROM " + "InputOutput" + " WHERE " + "DeviceId"
                          + " =" + deviceId + " AND " + "Signal" + "=" + signal + " AND " + "TypeId" + " = " + typeId).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        // get specific device by row id
        public Device GetDeviceByRowId<T>(int deviceRowId) where T : Device, new()
        {
            lock (locker)
            {
                try
                {
                    // Returns null both when nothing matches and when the query fails.
                    return database.Query<T>("SELECT * FROM " + "Device" + " WHERE " + "RowId" + "=" + deviceRowId).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        // get specific device by serial number
        public Device GetDeviceBySerialNumber<T>(int serialNumber) where T : Device, new()
        {
            lock (locker)
            {
                try
                {
                    return database.Query<T>("SELECT * FROM " + "Device" + " WHERE " + "SerialNumber" + "=" + serialNumber).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        // get last logic index for specific device id and logic type
        public int GetLastLogicIndex<T>(int deviceId, int logicType) where T : Logic, new()
        {
            lock (locker)
            {
                // This has no catch. With no logic rows for this device and type, Max throws to
                // the caller, so at least one row must exist first.
                return database.Table<T>().Where(x => x.DeviceId == deviceId && x.LogicType == logicType).Max(x => x.Index);
            }
        }

        //Get logic rows that belongs to a specific device
        public IEnumerable<T> GetLogicWhereDevice<T>(int deviceId) where T : IObject, new()
        {
            lock (locker)
            {
                return database.Query<T>("SELECT * FROM " + "Logic" + " WHERE " + "DeviceId"
                          + " =" + deviceId);
            }
        }

        //Get logic rows that belongs to a specific device and type
        public IEnumerable<T> GetLogicWhereDeviceAndType<T>(int deviceId, int typeId) where T : IObject, new()
        {
            lock (locker)
            {
                return database.Query<T>("SELECT * FROM " + "Logic" + " WHERE " + "DeviceId"
                          + " =" + deviceId + " AND " + "LogicType" + "=" + typeId);
            }
        }

        //Get logic rows that belongs to a specific device, type and signal
        public IEnumerable<T> GetLogicWhereDeviceAndTypeAndSignal<T>(int deviceId, int typeId, int signalId) where T : IObject, new()
        {
            lock (locker)
            {
                return database.Query<T>("SELECT * FROM " + "Logic" + " WHERE " + "DeviceId"
                          + " =" + deviceId + " AND " + "LogicType" + "=" + typeId + " AND " + "Signal" + "=" + signalId);
            }
        }

        //Get logic rows that belongs to a specific device, type and control output
        public IEnumerable<T> GetLogicWhereDeviceAndTypeAndControlOutput<T>(int deviceId, int typeId, int outputId) where T : IObject, new()
        {
            lock (locker)
            {
                return database.Query<T>("SELECT * FROM " + "Logic" + " WHERE " + "DeviceId"
                          + " =" + deviceId + " AND " + "LogicType" + "=" + typeId + " AND " + "ControlOutput" + "=" + outputId);
            }
        }

        //Get inputs/outputs subtype where inputoutput type id
        public IEnumerable<T> GetInputsOutputsSubTypeWhere<T>(int InputOutputTypeId) where T : IObject, new()
        {
            lock (locker)
            {
                return database.Query<T>("SELECT * FROM " + "InputOutputSubType" + " WHERE " + "InputOutputTypeId"
                          + " =" + InputOutputTypeId);
            }
        }

        // get item objects named First
        public IEnumerable<T> GetFirstObjects<T>() where T : IObject, new()
        {
            lock (locker)
            {
                return database.Query<T>("SELECT * FROM " + "Item" + " WHERE " + "Name = 'First'"); ;
            }
        }

        // get a specific table row by integer Id column
        public T GetObject<T>(int id) where T : IObject, new()
        {
            lock (locker)
            {
                // The whole table is read into memory before filtering by Id, so cost grows with
                // table size. Returns null when no row has this Id.
                return (from x in database.Table<T>().ToList()
                        where x.Id == id
                        select x).FirstOrDefault();
            }
        }

        // create or insert table row 
        public int CreateObject<T>(T obj) where T : IObject
        {
            lock (locker)
            {
                try
                {
                    int state = database.Insert(obj);
                    // if it was teh last device create then return his Id
                    if (state == 1 && typeof(T) == typeof(Device))
                    {
                        return obj.Id;
                    }
                    // if it was the inputs/outputs row then look teh last one and wish his RowId
                    else if (state == 1 && typeof(T) == typeof(InputOutput))
                    {
                        // This takes the newest row to be the one with the largest Id. For
                        // example, with existing Ids 3 and 7 the new row gets 8, and 8 is
                        // returned.
                        return database.Table<InputOutput>().Max(x => x.Id);
                    }
                    else if (state == 1 && typeof(T) == typeof(InputOutputSubType))
                    {
                        return database.Table<InputOutputSubType>().Max(x => x.Id);
                    }
                    else if (state == 1 && typeof(T) == typeof(InputOutputType))
                    {
                        return database.Table<InputOutputType>().Max(x => x.Id);
                    }
                    else if (state == 1 && typeof(T) == typeof(Logic))
                    {
                        return database.Table<Logic>().Max(x => x.Id);
                    }
                    else
                    {
                        // Any other table returns the row count, 1 or 0, and not an Id. Callers
                        // must know which kind of value they get back.
                        return state;
                    }
                }
                catch (Exception)
                {
                    // -1 marks a failed insert. Real Ids start at 1, so it cannot be mistaken for
                    // one.
                    return -1;
                }
            }
        }

        // update table row 
        public int UpdateObject<T>(T obj) where T : IObject
        {
            lock (locker)
            {
                database.Update(obj);
                // The Id is returned whether or not a row was actually updated.
                return obj.Id;
            }
        }

        // delete one object from table
        public int DeleteObject<T>(int id) where T : IObject, new()
        {
            lock (locker)
            {
                // Returns the number of rows deleted, so 0 when no row has this primary key.
                return database.Delete<T>(id);
            }
        }

        // delete all objects from table
        public void DeleteAllObjects<T>()
        {
            lock (locker)
            {
              // Dropping and recreating empties the table and also resets its autoincrement
              // counter, so new rows start from Id 1 again.
              database.DropTable<T>();
              database.CreateTable<T>();
            }
        }
    }
}
