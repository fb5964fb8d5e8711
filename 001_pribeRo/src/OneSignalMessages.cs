/*
 * Holds one received message as a sqlite-net row that views can bind to. It has an auto-increment
 * key, a serial number, the message text and the time it was received. Each setter raises
 * PropertyChanged with its own name, and Detail joins the time and text into one display line.
 */
using SQLite;
using System;
using System.ComponentModel;

namespace pribeRo
{
	public class OneSignalMessages : IObject, INotifyPropertyChanged
	{
		private int _id;
		private int _serialNumber;
		private string _message;
		private DateTime _dateTimeOfMessageReceived;

		/// <summary>
		/// SQLite picks this key on insert because of AutoIncrement.
		/// </summary>
		[PrimaryKey, AutoIncrement]
		public int Id
		{
			get { return _id; }
			set
			{
				_id = value;
				OnPropertyChanged("Id");
			}
		}

		public int SerialNumber
		{
			get
			{
				return _serialNumber;
			}
			set
			{
				_serialNumber = value;
				OnPropertyChanged("SerialNumber");
			}
		}
		
		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
				OnPropertyChanged("Message");
			}
		}
		

		public DateTime DateTimeOfMessageReceived
		{
			get
			{
				return _dateTimeOfMessageReceived;
			}
			set
			{
				_dateTimeOfMessageReceived = value;
				OnPropertyChanged("DateTimeOfMessageReceived");
			}
		}

		/// <summary>
		/// [Ignore] and computed on each read, raising no event of its own. A changed Message or
		/// time shows up here only when a binding reads it again.
		/// </summary>
		[Ignore]
		public string Detail
		{
			get
			{
				// Produces day.month.year with 24-hour time, then a colon and the message with no
				// space between. A null Message adds nothing after the colon.
				return _dateTimeOfMessageReceived.ToString("dd.MM.yyyy HH:mm:ss") + ":" + Message;
			}
		}

		
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler changed = PropertyChanged;
			if (changed != null)
			{
				changed(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
