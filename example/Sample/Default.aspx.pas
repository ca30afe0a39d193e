namespace Sample;

interface

uses
  System,
  System.Web.UI,
  System.Web.UI.WebControls;

type
  Default = public partial class(System.Web.UI.Page)
  protected
    method Page_Load(sender: Object; e: EventArgs);
  end;

implementation

method Default.Page_Load(sender: Object; e: EventArgs);
begin
  var lCount := 0;
  Labell.Text := 'Hello';
end;

end.
