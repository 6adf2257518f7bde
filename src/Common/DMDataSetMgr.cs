/*
 * Packs DataSets for transfer and shifts their date-time values between time zones.
 * DataSetCompression serializes a DataSet with BinaryFormatter and Deflate-compresses the bytes.
 * Its decompress path inflates them through ReadFullStream, then deserializes with a binder that
 * admits only a fixed list of type names. DataSetHelper works in two steps: the side that builds a
 * DataSet or DataTable stamps its local UTC offset into ExtendedProperties with a Set method. The
 * receiving side then calls the matching Adjust method, which shifts every DateTime column value
 * by the offset difference while keeping each row's state.
 */
using System;
using System.Data;
using TorvaZa.FactoryTalk.TraceDiagnostics;

namespace TorvaZa.FTAssetCentre.Common
{
	public class DataSetCompression
	{
		private DataSetCompression(){}

		/// <summary>
		/// Serializes a .NET dataset, then compresses
		/// the serialized dataset to cut down on bandwidth.
		/// </summary>
		/// <param name="ds">Dataset to be compressed.</param>
		/// <returns>Compressed dataset in a byte array.</returns>
		public static byte[] CompressDataSet(DataSet ds) 
		{  
			// Sets the caller's dataset to binary remoting format, and it stays set after the
			// call, so the dataset body is written in binary rather than XML inside the formatter
			// stream.
			ds.RemotingFormat = System.Data.SerializationFormat.Binary;
           		
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter;
            formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			
			System.IO.MemoryStream orgStream = new System.IO.MemoryStream();
			
			formatter.Serialize(orgStream, ds);
			byte[] unCompressed = orgStream.ToArray();

			System.IO.MemoryStream outputStream = new System.IO.MemoryStream(); 
			System.IO.Compression.DeflateStream compressedStream = new System.IO.Compression.DeflateStream(outputStream, System.IO.Compression.CompressionMode.Compress);
			compressedStream.Write(unCompressed,0,unCompressed.Length);
			compressedStream.Flush();
			// Closing the DeflateStream writes the final compressed block; it also closes
			// outputStream, but MemoryStream.ToArray still works on a closed stream.
			compressedStream.Close();

			return(outputStream.ToArray()); 
		}

		/// <summary>
		/// Decompresses a byte array containing a compressed, serialized dataset.
		/// </summary>
		/// <param name="bytDs">Compressed, serialized dataset in a byte array.</param>
		/// <returns>.NET dataset.</returns>
		public static DataSet DecompressDataSet(byte[] bytDs) 
		{ 
			DataSet ds = new DataSet();

			System.IO.MemoryStream inStream = new System.IO.MemoryStream(bytDs);

			inStream.Seek(0, System.IO.SeekOrigin.Begin);
			// The true argument leaves inStream open when the DeflateStream is closed.
			System.IO.Compression.DeflateStream uncompressedStream = new System.IO.Compression.DeflateStream(inStream, System.IO.Compression.CompressionMode.Decompress ,true);
			// A single Read on the inflating stream may return fewer bytes than the whole payload,
			// so ReadFullStream loops until the end.
			byte[] deCompressed = ReadFullStream(uncompressedStream);
			uncompressedStream.Flush();
			uncompressedStream.Close();

			System.IO.MemoryStream retStream = new System.IO.MemoryStream(deCompressed);
 
			retStream.Seek(0,System.IO.SeekOrigin.Begin);
			ds.RemotingFormat = System.Data.SerializationFormat.Binary;
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter;
			formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			// The binder is installed before Deserialize so every type named in the stream is
			// resolved through DataSetBinder.
			formatter.Binder = new DataSetBinder();
			
			ds = (DataSet)formatter.Deserialize(retStream);
			
			return(ds);
		}

		/// <summary>
		/// Lets the formatter build only the types that a serialized dataset holds,
		/// whatever assembly the received bytes name for them.
		/// </summary>
		private sealed class DataSetBinder : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Types are matched by full name only, and the assembly name carried in the stream is
			/// ignored.
			/// </summary>
			private static readonly Type[] _dataSetTypes = new Type[] { typeof(DataSet), typeof(SerializationFormat),
				typeof(PropertyCollection), typeof(Version), typeof(System.Collections.ArrayList),
				typeof(System.Collections.BitArray), typeof(System.Collections.Hashtable), typeof(Guid) };

			public override Type BindToType(string assemblyName, string typeName)
			{
				foreach (Type type in _dataSetTypes)
				{
					if (type.FullName == typeName)
					{
						return type;
					}
				}
				// Any name outside the list aborts the whole Deserialize call with this exception.
				throw new System.Runtime.Serialization.SerializationException("A compressed dataset does not hold the type " + typeName + ".");
			}
		}

		#region ReadFullStream
		/// <summary>
		/// Copies the stream in 32 KB chunks into a growing MemoryStream until Read returns zero,
		/// which marks the end of the stream, then returns every byte read.
		/// </summary>
		private static byte[] ReadFullStream(System.IO.Stream stream)
		{
			byte[] buffer = new byte[32768];
			using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
			{
				while (true)
				{
					int readCount = stream.Read(buffer, 0, buffer.Length);
					if (readCount <= 0)
					{
						return (ms.ToArray());
					}
					else
					{
						ms.Write(buffer, 0, readCount);
					}
				}                       
			}               
		}
		#endregion
	}

	public class DataSetHelper
	{
		public static void SetDataSetTimeZoneOffset(DataSet ds)
		{
			if (ds == null)
			{
				return;
			}

			DateTime now = DateTime.Now;
			// Stores the offset as a tick string; for example UTC+01:00 is stored as 36000000000.
			// It is the offset in force now, not at each row's date.
			ds.ExtendedProperties["UTCDifference"] = TimeZone.CurrentTimeZone.GetUtcOffset(now).Ticks.ToString();
		}

		public static void AdjustDataSetTimeZone(DataSet ds)
		{
			if (ds == null)
			{
				return;
			}

			if (ds.ExtendedProperties.ContainsKey("UTCDifference") == false)
			{
				throw new Exception("DataSetHelper.AdjustDataSetTimeZone did not find the UTCDifference ExtendedProperties value.  " +
					"This value needs to be set with the SetDataSetTimeZoneOffset method when the dataset is created.");
			}

			//Get the UTCDifference for the dataset
			string strUtcDiff = ds.ExtendedProperties["UTCDifference"].ToString();
			// long.Parse throws if the stored value is not a whole number.
			long lngUtcDiff = long.Parse(strUtcDiff);

			//Get the difference between the DS server and the current server.
			DateTime now = DateTime.Now;
			long lngLclUtcDiff = TimeZone.CurrentTimeZone.GetUtcOffset(now).Ticks;
			// Worked example: a stored offset of +02:00 and a local offset of -05:00 give 2h -
			// (-5h) = +7h, so each adjusted value gets seven hours added.
			long lngTicksDiff = lngUtcDiff - lngLclUtcDiff;
			TimeSpan dsTimeSpan = new TimeSpan(lngTicksDiff);

			// Constraint checks are paused while values change, and the prior setting is restored
			// at the end; setting it back to true checks all constraints again and can throw if
			// the shifted values break one.
			bool enforceConstraints = ds.EnforceConstraints;
			if (enforceConstraints == true)
			{
				ds.EnforceConstraints = false;
			}

			foreach (DataTable dt in ds.Tables)
			{
				DataColumnCollection dataColumns = dt.Columns;
				// The DateTime column indexes fill the first columnCount slots; for columns Id,
				// Created, Name, Modified the array ends as [1, 3, 0, 0] with columnCount 2.
				int[] dateTimeColumnNumbers = new int[dataColumns.Count];
				int columnCount = 0;

				for (int i = 0; i < dataColumns.Count; i++)
				{
					DataColumn dataColumn = dataColumns[i];
					if (dataColumn.DataType == typeof(DateTime))
					{
						dateTimeColumnNumbers[columnCount] = i;
						columnCount ++;
					}
				}

				foreach (DataRow row in dt.Rows)
				{
					switch (row.RowState)
					{
						case DataRowState.Unchanged:
							AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
							// AcceptChanges copies the shifted values into the original version so
							// the row stays Unchanged.
							row.AcceptChanges();
							break;
						case DataRowState.Added:
							// Added and Modified rows keep their state; for a Modified row the
							// original version keeps its unshifted values.
							AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
							break;
						case DataRowState.Modified:
							AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
							break;
						case DataRowState.Deleted:
							// A Deleted row's values cannot be read or set. So the row is restored
							// to its original values, shifted, accepted and deleted again, leaving
							// a Deleted row whose original version holds the shifted values.
							row.RejectChanges();
							AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
							row.AcceptChanges();
							row.Delete();
							break;
						default:
							// Any other row state stops the adjustment with an exception, and rows
							// already processed stay shifted.
							throw new Exception("You must add a case statement that handles the new version of the dataset.");
					}
				}
			}
			ds.EnforceConstraints = enforceConstraints;
		}

		public static void SetDataTableTimeZoneOffset(DataTable dt)
		{
			if (dt == null)
			{
				return;
			}

			DateTime now = DateTime.Now;
			dt.ExtendedProperties["UTCDifference"] = TimeZone.CurrentTimeZone.GetUtcOffset(now).Ticks.ToString();
		}

		/// <summary>
		/// Applies the same shift and row-state handling as AdjustDataSetTimeZone to a single
		/// table, but does not change EnforceConstraints.
		/// </summary>
		public static void AdjustDataTableTimeZone(DataTable dt)
		{
			if (dt == null)
			{
				return;
			}

			if (dt.ExtendedProperties.ContainsKey("UTCDifference") == false)
			{
				throw new Exception("DataSetHelper.AdjustDataSetTimeZone did not find the UTCDifference ExtendedProperties value.  " +
					"This value needs to be set with the SetDataSetTimeZoneOffset method when the dataset is created.");
			}

			//Get the UTCDifference for the dataset
			string strUtcDiff = dt.ExtendedProperties["UTCDifference"].ToString();
			long lngUtcDiff = long.Parse(strUtcDiff);

			//Get the difference between the DS server and the current server.
			DateTime now = DateTime.Now;
			long lngLclUtcDiff = TimeZone.CurrentTimeZone.GetUtcOffset(now).Ticks;
			long lngTicksDiff = lngUtcDiff - lngLclUtcDiff;
			TimeSpan dsTimeSpan = new TimeSpan(lngTicksDiff);

			DataColumnCollection dataColumns = dt.Columns;
			int[] dateTimeColumnNumbers = new int[dataColumns.Count];
			int columnCount = 0;

			for (int i = 0; i < dataColumns.Count; i++)
			{
				DataColumn dataColumn = dataColumns[i];
				if (dataColumn.DataType == typeof(DateTime))
				{
					dateTimeColumnNumbers[columnCount] = i;
					columnCount ++;
				}
			}

			foreach (DataRow row in dt.Rows)
			{
				switch (row.RowState)
				{
					case DataRowState.Unchanged:
						AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
						row.AcceptChanges();
						break;
					case DataRowState.Added:
						AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
						break;
					case DataRowState.Modified:
						AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
						break;
					case DataRowState.Deleted:
						row.RejectChanges();
						AdjustDateTimeValues(row, dateTimeColumnNumbers, columnCount, dsTimeSpan);
						row.AcceptChanges();
						row.Delete();
						break;
					default:
						throw new Exception("You must add a case statement that handles the new version of the dataset.");
				}
			}
		}

		/// <summary>
		/// Shifts the first columnCount listed columns of one row by timespan; DBNull cells are
		/// left alone.
		/// </summary>
		private static void AdjustDateTimeValues(DataRow row, int[] ColumnNumbers, int columnCount, TimeSpan timespan)
		{
			for (int i = 0; i < columnCount; i++)
			{
				int intColumn = ColumnNumbers[i];
				if (row[intColumn] != DBNull.Value)
				{
					DateTime orgDateTime = (DateTime)row[intColumn];

					//The Year of DateTime.MinValue will be 1
					if (orgDateTime.Year < 1900)
					{
						//if the year is less than 1900 don't adjust the time,
						//because a time before 1 AD will cause a exception
						//so we will just make that datetime null
						row[intColumn] = DBNull.Value;
					}
					else 
					{
						try 
						{
							DateTime newDateTime = orgDateTime.Add(timespan);
							row[intColumn] = newDateTime;
						}
						catch (ArgumentOutOfRangeException ex)
						{
							// Add throws this when the result would pass DateTime.MaxValue or fall
							// below MinValue, for example a time on the last day of year 9999
							// shifted forward; the failure is traced at high error verbosity.
							FTTrace.TraceStack.Trace("AdjustDateTimeValues: ArgumentOutOfRange Exception - " + ex.Message, TraceConstants.VERBOSITY_ERROR_HIGH, TraceConstants.SUBSYS_PREFIX+"DataSetHelper");
							//we got some exception with the adjustment
							//so we will just make that datetime null
							row[intColumn] = DBNull.Value;
						}
					}
				}
			}
		}
	}
}
