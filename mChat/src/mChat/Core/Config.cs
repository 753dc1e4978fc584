/*
 * Declares attribute classes for tagging settings members. Two carry no data and may sit only on
 * fields or properties, while the other three hold one string, fixed in the constructor and
 * returned by ToString, and may sit on any target.
 */
using System;
using System.Security.Cryptography;

namespace mChat.Core
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)] 
    public class gsIncludeInConfig : System.Attribute
    {
        public gsIncludeInConfig()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)] 
    public class gsSecurityField : System.Attribute
    {
        public gsSecurityField()
        {
        }
    }

[AttributeUsage(AttributeTargets.All)]  
public class gsConfigDisplayName : System.Attribute  
{  
	private string Text;
	public gsConfigDisplayName(string Text)  
	{
		this.Text = Text;
	}  
	
	/// <summary>
	/// ToString is the only way to read the stored text back, since the field is private.
	/// </summary>
	public override string ToString() 	
	{ 		
	return Text; 	
	}  
}

[AttributeUsage(AttributeTargets.All)]  
public class gsConfigSet : System.Attribute  
{  
	private string Text;
	public gsConfigSet(string Text)  
	{
		this.Text = Text;
	}  
	
	public override string ToString() 	
	{ 		
	return Text; 	
	}  
}

[AttributeUsage(AttributeTargets.All)]
public class gsDisplayName : System.Attribute  
{  
	private string Text;
	public gsDisplayName(string Text) 
	{
		this.Text = Text;
	}  

	public override string ToString() 
	{ 
	return Text;
	}  
}

}
