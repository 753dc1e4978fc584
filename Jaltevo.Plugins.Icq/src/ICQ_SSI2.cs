/*
 * Reads a server-side contact list from memory streams as a flat list of items, and writes it
 * back. Each item carries its own list of typed attribute records. SSIItemsCollection builds
 * SSI_Item objects one after another, tracking the highest group and item ids seen so
 * CreateNewItem can hand out larger ones. Each SSI_Item reads its name, ids, type and a
 * byte-bounded TLVList, and its ToStream writes the same fields back in the same order. TLVList
 * keys TLVData entries by id in a Hashtable, so a later entry with an id already present replaces
 * the earlier one.
 */
namespace Jaltevo.Plugins.Icq
{
  #region <INFO SSI-ITEM COLLECTION>
  
  public class SSIItemsCollection
  {
    /// <summary>
    /// Highest ids seen by either Parse overload or handed out by CreateNewItem. Both start at
    /// zero, so on an empty collection the first created item or group gets id 1.
    /// </summary>
    private int max_item_id = 0;
    private int max_group_id = 0;
    public System.Collections.Generic.List<SSI_Item> Items = new System.Collections.Generic.List<SSI_Item>();
   
    public SSIItemsCollection(System.IO.MemoryStream pck,System.Text.Encoding encoding)
    {
      // With a null stream, Items stays empty and both maxima stay zero.
      if (pck == null)
        return;

      Parse(pck, encoding);     
    }

    public void Parse(System.IO.MemoryStream pck, System.Text.Encoding encoding)
    {
      // Reads items back to back until the stream ends, with no count prefix. Any stream position
      // left after the last full item is simply past the end.
      while(pck.Position < pck.Length)
      {
        SSI_Item Item = new SSI_Item(pck, encoding);
        this.Items.Add(Item);

        if (Item.GroupID>max_group_id) max_group_id=Item.GroupID;
        if (Item.ID>max_item_id) max_item_id=Item.ID;
      }
    }

    public void Parse(System.IO.MemoryStream pck, System.Text.Encoding encoding, ushort count)
    {
      ushort n = count;
      while(n>0)
      {
        SSI_Item Item = new SSI_Item(pck, encoding);
        this.Items.Add(Item);

        if (Item.GroupID>max_group_id) max_group_id=Item.GroupID;
        if (Item.ID>max_item_id) max_item_id=Item.ID;      
       
        n--;
        // Reading stops once count items are read or the stream is exhausted, whichever comes
        // first. A count of 0 reads nothing.
        if (pck.Position == pck.Length) break;
      }
    }
    
    public SSI_Item FindByItemId(ushort id)
    {
      // Each Find method returns the first match in list order, or null when nothing matches.
      foreach(SSI_Item Item in this.Items)
      {
        if (Item.ID == id) return Item;
      }

      return null;
    }

    public SSI_Item FindByGroupCode(ushort code)
    {
      foreach(SSI_Item Item in this.Items)
      {
        // Group items are matched on GroupID and on type, so a contact that shares the same
        // GroupID is skipped.
        if ((Item.Type == icqSSIType.Group) && (Item.GroupID == code)) return Item;
      }

      return null;
    }

    public SSI_Item FindByName(string Name)
    {
      foreach(SSI_Item Item in this.Items)
      {
        if (Item.Name == Name) return Item;
      }

      return null;
    }

    public SSI_Item FindItem(string Name, icqSSIType type)
    {
      foreach(SSI_Item Item in this.Items)
      {
        if ((Item.Name == Name)&(Item.Type == type)) return Item;
      }

      return null;
    }

    public void ToStream(System.IO.MemoryStream pck, System.Text.Encoding encoding)
    {
      foreach(SSI_Item item in this.Items)
      {
        item.ToStream(pck, encoding);
      }
    }

    /// <summary>
    /// Groups draw from max_group_id and items from max_item_id, so successive calls never repeat
    /// an id within this collection. The new item is not added to Items. The ushort cast wraps, so
    /// 65536 becomes 0.
    /// </summary>
    public SSI_Item CreateNewItem(string Name, icqSSIType item_type)
    {
      SSI_Item item = new SSI_Item(Name, item_type);
      // The item counter advances even when a group is created. With max_item_id at 5, creating a
      // group and then a contact gives the contact id 7, and 6 goes unused.
      this.max_item_id++;
      if (item_type==icqSSIType.Group) 
      {
        item.GroupID = (ushort)++this.max_group_id;
      }
      else
      {
        item.ID = (ushort)this.max_item_id;
      }      
      return item;
    }
  }
  
  public class SSI_Item
  {
    public string Name = string.Empty;
    public ushort GroupID;
    public ushort ID;
    public icqSSIType Type;
    public TLVList TLV = new TLVList();
    

    public SSI_Item(string Name, icqSSIType item_type)
    {
      this.Name = Name;
      this.Type = item_type; 
    }

    public SSI_Item(System.IO.MemoryStream pck, System.Text.Encoding encoding)
    {
      // Layout is a name length word, the name bytes in the caller's encoding, then group id, item
      // id, type and the TLV byte length. The name is turned into a string by converting it to
      // UTF-16 first.
      ushort NameLength = mChat.common.bindata.ReadWord(pck);
      byte[] name = new byte[NameLength];
      pck.Read(name,0,NameLength);

      byte[] name_unicode = System.Text.Encoding.Convert(encoding, System.Text.Encoding.Unicode, name);
      this.Name = System.Text.Encoding.Unicode.GetString(name_unicode, 0, name_unicode.Length);

      this.GroupID = mChat.common.bindata.ReadWord(pck);
      this.ID = mChat.common.bindata.ReadWord(pck);
      this.Type = (icqSSIType)mChat.common.bindata.ReadWord(pck);
      int TlvLength = mChat.common.bindata.ReadWord(pck);      
      
      // A zero length keeps the empty TLVList from the field initializer, so TLV is not null after
      // parsing.
      if (TlvLength>0)
      {
        // TlvLength is a byte count, passed as maxbytes. The trailing 0 is the count argument of
        // that overload.
        this.TLV = new TLVList(pck, TlvLength, 0);
      }
    }

    public void ToStream(System.IO.MemoryStream pck, System.Text.Encoding encoding)
    {
      byte[] NameUnicode = System.Text.Encoding.Unicode.GetBytes(this.Name);
      byte[] NameBytes = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, encoding, NameUnicode);
      // The length prefix is the byte count in the target encoding, not the character count of
      // Name.
      mChat.common.bindata.WriteWord(pck, (ushort)NameBytes.Length);
      pck.Write(NameBytes, 0, NameBytes.Length);
      mChat.common.bindata.WriteWord(pck, this.GroupID);
      mChat.common.bindata.WriteWord(pck, this.ID);
      mChat.common.bindata.WriteWord(pck, (ushort)this.Type);
      
      if (TLV!=null)
      {
        // TotalLength includes the 4-byte header of each entry, matching what TLVList.ToStream
        // writes.
        mChat.common.bindata.WriteWord(pck, (ushort)this.TLV.TotalLength);
        this.TLV.ToStream(pck);
      }            
      else
      {
        // A null TLV list is written as an empty attribute block.
        mChat.common.bindata.WriteWord(pck, 0);
      }
    }

    public void SetNickName(string nick)
    {
      TLVData tlv = new TLVData();
      tlv.SetString((int)ServerSideInformationTLVType.Client_Data, nick, System.Text.Encoding.UTF8);
      // The indexer replaces any Client_Data entry already present, so the item keeps at most one
      // nickname record.
      this.TLV[(int)ServerSideInformationTLVType.Client_Data] = tlv;
      
    }

  }
  
  public class SSI_ActionData
  {
    public SSI_Item item;
    public SSI_Item parent_group;

    public int request_id;
    public icqSSI_Actions action;

    public mChat.Core.ContactItem ci;

    public bool isUpdate;
  }
  #endregion</INFO SSI-ITEM COLLECTION>

  #region TLVs
  public class TLVList
  {    
    private System.Collections.Hashtable tlv_list = new System.Collections.Hashtable();

    public TLVList()
    {
    }

    public TLVList(System.IO.MemoryStream pck)
    {
      while(pck.Position < pck.Length)
      {
        TLVData tlv = new TLVData();
        tlv.ID = mChat.common.bindata.ReadWord(pck);
        tlv.Length = mChat.common.bindata.ReadWord(pck);
        tlv.value = new byte[tlv.Length];
        pck.Read(tlv.value, 0, tlv.Length);
        this.AddTlv(tlv);
      }    
    }

    public TLVList(System.IO.MemoryStream pck, int tlvcount)
    {
      while(pck.Position < pck.Length)
      {
        TLVData tlv = new TLVData();
        tlv.ID = mChat.common.bindata.ReadWord(pck);
        tlv.Length = mChat.common.bindata.ReadWord(pck);
        tlv.value = new byte[tlv.Length];
        pck.Read(tlv.value, 0, tlv.Length);
        this.AddTlv(tlv);
        // The loop ends early only when the number of distinct ids reaches tlvcount. An entry with
        // an id already present replaces the old one without raising the count.
        if (tlvcount == this.tlv_list.Count) return;
      }
    }

    public TLVList(System.IO.MemoryStream pck, int maxbytes, int tlvcount)
    {
      int tlv_length_sum = maxbytes;
      while(pck.Position < pck.Length)
      {
        TLVData tlv = new TLVData();
        tlv.ID = mChat.common.bindata.ReadWord(pck);
        tlv.Length = mChat.common.bindata.ReadWord(pck);
        tlv.value = new byte[tlv.Length];
        pck.Read(tlv.value, 0, tlv.Length);
        this.AddTlv(tlv);
        // Each entry uses a 4-byte header plus its value. With maxbytes 10 and values of 2 and
        // then 4 bytes, the total goes 10 to 4 to -4, so reading stops after the second entry.
        tlv_length_sum = tlv_length_sum - (4+tlv.Length);
        if (tlv_length_sum <= 0) return;
      }
    }

    public TLVList( byte[] data,params int[] off )
    {
      int offset = 0;
      // The optional first extra argument is the start offset. A negative offset gives an empty
      // list.
      if (off.Length>0) offset = off[0];      
      
      while(offset >= 0 && offset + 4 <= data.Length)
      {
        TLVData tlv = new TLVData();
        tlv.ID = this.ReadWord(data, ref offset);
        tlv.Length = this.ReadWord(data, ref offset);
        // An entry whose declared length runs past the array ends parsing and is dropped, as is
        // any tail shorter than a 4-byte header.
        if (tlv.Length > data.Length - offset) break;
        tlv.value = new byte[tlv.Length];
        System.Array.Copy(data,offset,tlv.value,0,tlv.Length);
        this.AddTlv(tlv);
        offset += tlv.Length;
      }
    }

    private void AddTlv(TLVData tlv)
    {
      this.tlv_list[tlv.ID] = tlv;
    }

    private ushort ReadWord(byte[] pck, ref int offset)
    {
      byte b1 = pck[offset];
      byte b2 = pck[offset+1];

      // The high byte comes first, so bytes 0x01, 0x02 read as 258.
      ushort val = (ushort)((((ushort)b1)*256)+b2);

      offset += 2;

      return val;
    }

    public TLVData this[int tlv_code]
    {
      get
      {
        // Returns null when no entry has that id.
        return (TLVData)this.tlv_list[tlv_code];
      }
      set
      {
          // Hashtable.Add throws on an existing key, so the old entry is removed before the new
          // one is added.
          object o = this.tlv_list[tlv_code];
          if (o!=null)
            this.tlv_list.Remove(tlv_code);

          this.tlv_list.Add(tlv_code,value);
      }
    }

    public void ToStream(System.IO.MemoryStream pck)
    {
      // Hashtable enumeration order is unrelated to insertion order, so entries may be written in
      // a different order from the one they were read in.
      System.Collections.IDictionaryEnumerator enumerator = this.tlv_list.GetEnumerator();
      while(enumerator.MoveNext())
      {
        TLVData tlv = (TLVData)enumerator.Value;
        mChat.common.bindata.WriteWord(pck,tlv.ID);
        mChat.common.bindata.WriteWord(pck,tlv.Length);
        if (tlv.value!=null) pck.Write(tlv.value, 0, tlv.value.Length);
      }
    }

    public int TotalLength
    {
      get
      {
        int total_len = 0;
        System.Collections.IDictionaryEnumerator enumerator = this.tlv_list.GetEnumerator();
        while(enumerator.MoveNext())
        {
          TLVData tlv = (TLVData)enumerator.Value;

          total_len += tlv.TotalLength;
        }
        return total_len;
      }
    }
  }

  public class TLVData
  {
    public int ID;
    public int Length;
    public byte[] value;

    public TLVData()
    {
    }


    public TLVData(int id, int len)
    {
      this.ID = id;
      this.Length = len;
      // For a zero or negative length, value stays null. ToStream then writes only the header, and
      // TotalLength counts 4 bytes.
      if (len > 0)
        this.value = new byte[len];
    }


    public int ReadWord(int offset)
    {
      byte b1 = this.value[offset];
      byte b2 = this.value[offset+1];

      // Big-endian read within value, so bytes 0x12, 0x34 at offset give 4660.
      return (ushort)((((ushort)b1)*256)+b2);
    }

    public void WriteWord(int offset, int word)
    {
      byte b1 = (byte)(word/256);
      // Splits the word into high and low bytes. For 4660, b1 is 18 and b2 is 4660 - 18*256 = 52,
      // so 0x12 is stored before 0x34.
      byte b2 = (byte)(word - (((byte)(word/256))*256));

      this.value[offset]=b1;
      this.value[offset+1]=b2;
    }

    public string GetString(System.Text.Encoding encoding)
    {
      byte[] tlv_data = System.Text.Encoding.Convert(encoding, System.Text.Encoding.Unicode, value);
      return System.Text.Encoding.Unicode.GetString(tlv_data, 0, tlv_data.Length);
    }

    public void SetString(int tlv_id, string text, System.Text.Encoding encoding )
    {
      this.value = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, encoding, System.Text.Encoding.Unicode.GetBytes(text));
      this.ID = tlv_id;
      this.Length = this.value.Length;
    }

    public override string ToString()
    {
      
      // Decodes only the first Length bytes as ASCII, whatever encoding the record was written
      // with.
      if (this.Length == 0) return string.Empty;
      return System.Text.Encoding.ASCII.GetString(this.value, 0,this.Length);
    }

    public int TotalLength
    {
      get
      {
        // Counts the actual value bytes plus the 4-byte id and length header, not the Length
        // field.
        if (value != null)
        {
          return value.Length + 4;          
        }
        else
        {
          return 4 + 0;
        }
      }
    }
  }


  
  #endregion
}
