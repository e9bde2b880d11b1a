/*
 * Stores a file name and an offset; AtOffset decodes a bitmap from FileName at the offset it is
 * passed, not at the Offset property.
 */
namespace AsfMojo.Media
{
	class AsfImageProperties : IAsfImageProperties
	{
		string fileName;
	    double offset;

		public string FileName 
		{
			get { return fileName; }
			set { fileName = value; }
		}

		public double Offset
		{
			get { return offset; }
			set { offset = value; }
		}

	    public System.Drawing.Bitmap AtOffset(double offset)
	    {
	        return AsfImage.FromFile(FileName, offset);
	    }

	}
}
