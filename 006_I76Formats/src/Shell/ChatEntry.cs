/*
 * A one-line chat input: Open starts a fresh line, then each Press edits it until Enter puts the
 * trimmed text in Sent or Escape drops it, and keys pressed while inactive do nothing.
 */
using System.Text;
namespace I76.Formats.Shell;

public sealed class ChatEntry{
 public bool Active{get;private set;}
 readonly StringBuilder _text=new();
 public string Text=>_text.ToString();
 public int MaxLength{get;init;}=100;
 /// <summary>The line last submitted. Open() clears it.</summary>
 public string Sent{get;private set;}

 public void Open(){Active=true;_text.Clear();Sent=null;}

 public ChatResult Press(ChatKey key,char typed){
  if(!Active)return ChatResult.None;
  switch(key){
   case ChatKey.Escape:
    Active=false;_text.Clear();return ChatResult.Cancelled;
   case ChatKey.Enter:
    Active=false;
    var trimmed=_text.ToString().Trim();
    _text.Clear();
    // A blank or all-whitespace line counts as cancelled, so Sent stays null.
    if(trimmed.Length==0)return ChatResult.Cancelled;
    Sent=trimmed;return ChatResult.Sent;
   case ChatKey.Backspace:
    if(_text.Length>0)_text.Length--;break;
   default:
    if(typed>=' '&&_text.Length<MaxLength)_text.Append(typed);break;
  }
  return ChatResult.None;
 }
}
