using System.Runtime.InteropServices;
using System;

namespace Zensaro.Data.Calvin
{
  /// <summary>
  /// Converts numbers to and from raw bytes, reversing byte order only when InputEndian and
  /// OutputEndian differ; with both left at Little, bytes pass through in machine order.
  /// </summary>
  public class CalvinBitConverter
  {
    /// <summary>
    /// Only whether the two settings differ matters, so Big/Big behaves exactly like Little/Little.
    /// </summary>
    private Endian inputEndian = Endian.Little;
    private Endian outputEndian = Endian.Little;

    public CalvinBitConverter() { }

    public Endian InputEndian
    {
      get { return this.inputEndian; }
      set { this.inputEndian = value; }
    }

    public Endian OutputEndian
    {
      get { return this.outputEndian; }
      set { this.outputEndian = value; }
    }

    #region GetBytes

    public byte[] GetBytes(short n)
    {
      byte[] result = new byte[2];
      short[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(ushort n)
    {
      byte[] result = new byte[2];
      ushort[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(int n)
    {
      byte[] result = new byte[4];
      int[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(uint n)
    {
      byte[] result = new byte[4];
      uint[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(long n)
    {
      byte[] result = new byte[8];
      long[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(ulong n)
    {
      byte[] result = new byte[8];
      ulong[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(float n)
    {
      byte[] result = new byte[4];
      float[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <returns></returns>
    public byte[] GetBytes(double n)
    {
      byte[] result = new byte[8];
      double[] buf = { n };
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// The array size comes from Marshal.SizeOf on the boxed value, so n must be a blittable value
    /// type; a null or reference argument fails there.
    /// </summary>
    public byte[] GetBytes(object n)
    {
      byte[] result = new byte[Marshal.SizeOf(n)];
      Array buf = Array.CreateInstance(n.GetType(), 1);
      buf.SetValue(n, 0);
      Copy(result, 0, result.Length, buf);
      return result;
    }

    /// <summary>
    /// Writes at a byte index into des, which must have room for Marshal.SizeOf(n) bytes from that
    /// index.
    /// </summary>
    public void SetBytes(byte[] des, int index, object n)
    {
      Array buf = Array.CreateInstance(n.GetType(), 1);
      buf.SetValue(n, 0);
      int size = Marshal.SizeOf(n);
      Copy(des, index, size, buf);
    }

    /// <summary>
    /// Writes two bytes starting at byte index; result must hold index + 2 bytes or the block copy
    /// throws.
    /// </summary>
    public void GetBytes(short n, byte[] result, int index)
    {
      short[] buf = { n };
      Copy(result, index, 2, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(ushort n, byte[] result, int index)
    {
      ushort[] buf = { n };
      Copy(result, index, 2, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(int n, byte[] result, int index)
    {
      int[] buf = { n };
      Copy(result, index, 4, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(uint n, byte[] result, int index)
    {
      uint[] buf = { n };
      Copy(result, index, 4, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(long n, byte[] result, int index)
    {
      long[] buf = { n };
      Copy(result, index, 8, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(ulong n, byte[] result, int index)
    {
      ulong[] buf = { n };
      Copy(result, index, 8, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(float n, byte[] result, int index)
    {
      float[] buf = { n };
      Copy(result, index, 4, buf);
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="n">The n.</param>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    public void GetBytes(double n, byte[] result, int index)
    {
      double[] buf = { n };
      Copy(result, index, 8, buf);
    }
    #endregion

    #region ToXXX

    /// <summary>
    /// Converts to int16.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public short ToInt16(byte[] b, int index)
    {
      // Copies into a fresh array so the reversal in ToNum never alters the caller's buffer.
      byte[] newb = new byte[2];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<short>(newb);
    }

    /// <summary>
    /// Converts to uint16.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public ushort ToUInt16(byte[] b, int index)
    {
      byte[] newb = new byte[2];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<ushort>(newb);
    }

    /// <summary>
    /// Converts to int32.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public int ToInt32(byte[] b, int index)
    {
      byte[] newb = new byte[4];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<int>(newb);
    }

    /// <summary>
    /// Converts to uint32.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public uint ToUInt32(byte[] b, int index)
    {
      byte[] newb = new byte[4];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<uint>(newb);
    }

    /// <summary>
    /// Converts to int64.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public long ToInt64(byte[] b, int index)
    {
      byte[] newb = new byte[8];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<long>(newb);
    }

    /// <summary>
    /// Converts to uint64.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public ulong ToUInt64(byte[] b, int index)
    {
      byte[] newb = new byte[8];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<ulong>(newb);
    }

    /// <summary>
    /// Converts to float.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public float ToFloat(byte[] b, int index)
    {
      byte[] newb = new byte[4];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<float>(newb);
    }

    /// <summary>
    /// Converts to double.
    /// </summary>
    /// <param name="b">The b.</param>
    /// <param name="index">The index.</param>
    /// <returns></returns>
    public double ToDouble(byte[] b, int index)
    {
      byte[] newb = new byte[8];
      Array.Copy(b, index, newb, 0, newb.Length);
      return ToNum<double>(newb);
    }
    /// <summary>
    /// Converts to T
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="buf"></param>
    /// <param name="index">the index of the value, not bytes.</param>
    /// <returns></returns>
    public T ToNum<T>(byte[] buf, int index)
    {
      // Here index counts values, not bytes: for T = int and index 3, the read starts at byte 12.
      int len = Marshal.SizeOf(typeof(T));
      byte[] newb = new byte[len];
      Array.Copy(buf, index * len, newb, 0, newb.Length);
      return ToNum<T>(newb);
    }

    /// <summary>
    /// Converts to T
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="buf"></param>
    /// <returns></returns>
    T ToNum<T>(byte[] buf)
    {
      // Reverses the whole buffer, which is correct only because every caller passes an array
      // exactly the size of T.
      if (InputEndian != OutputEndian)
      {
        Array.Reverse(buf);
      }

      // A one-element T array is used as a target because Buffer.BlockCopy only accepts arrays of
      // primitive types.
      T[] result = new T[] { default(T) };

      // T must be a primitive type; otherwise BlockCopy throws at run time, since the compiler
      // cannot check this.
      Buffer.BlockCopy(buf, 0, result, 0, buf.Length);
      return result[0];
    }

    /// <summary>
    /// Copies the specified result.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <param name="index">The index.</param>
    /// <param name="count">The count.</param>
    /// <param name="buf">The buf.</param>
    void Copy(byte[] result, int index, int count, Array buf)
    {
      // Copies first and reverses afterwards, and only the count bytes just written, so bytes
      // elsewhere in result are left as they were.
      Buffer.BlockCopy(buf, 0, result, index, count);
      // Reversal happens in the destination span, so the source value array is never reordered.
      if (InputEndian != OutputEndian)
      {
        Array.Reverse(result, index, count);
      }
    }

    #endregion

    public enum Endian
    {
      Big,
      Little
    }
  }
}
