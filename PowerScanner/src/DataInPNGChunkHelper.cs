/*
 * Stores two kinds of measurement data inside PNG files as named chunks, and reads them back, by
 * handing the file, the object and a chunk name to FileChunkHelper. Each data type has its own
 * four-character chunk name. Each read method looks up the same name its add method wrote.
 */
using PowerScanner.FileChunk;
using PowerScanner.src.MeasurementData;

namespace PowerScanner.src
{
	public class DataInPNGChunkHelper
	{
        /// <summary>
        /// Both the add and the read methods use this name, so changing it makes chunks written
        /// under the old name unreadable.
        /// </summary>
        private string PowerDataPNGChunkName
        {
            get { return "psPD";}
        }

        private string WSReflectancePNGChunkName
        {
            get { return "psWR";}
        }

		public void AddPowerDataDataToPNGFile(string file, AllInteractionsPowerData data)
		{
            FileChunkHelper.AddSerializedChunkToFile(file, data, PowerDataPNGChunkName);
		}

        public void AddWSDataToPNGFile(string file, SingleWSMeasurementData data)
	    {
	        FileChunkHelper.AddSerializedChunkToFile(file, data, WSReflectancePNGChunkName);
	    }

        public AllInteractionsPowerData TryReadPowerDataDataFromPNGFile(string filename)
        {
            return FileChunkHelper.TryDeserializeChunkFromFile<AllInteractionsPowerData>(filename, PowerDataPNGChunkName);
        }

	    public SingleWSMeasurementData TryReadWSReflectanceDtaFromPNGFile(string filename)
	    {
	        return FileChunkHelper.TryDeserializeChunkFromFile<SingleWSMeasurementData>(filename, WSReflectancePNGChunkName);
	    }
	}
}
