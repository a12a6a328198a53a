/*
 * A window that edits a Settings draft loaded once from Store. It has an icon grid whose
 * checkboxes write straight into the ManagedIcon objects, a layouts tab with wait options and a
 * capture button, and a read-only paths tab. 저장 writes the draft to the local or the shared file,
 * depending on Store.IsStandalone. When a server is available, two more buttons send the draft and
 * query the result. sent keeps the bytes of the last save that got a reply, and
 * ServerSettings.ConfirmsDraft judges every reply against those bytes and the current draft.
 * Handlers show exceptions in the status label rather than letting them escape.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace TorvaRix.IconArrange
{
    internal sealed class SettingsForm:Form
    {
        /// <summary>
        /// sent stays null until a server save returns a reply.
        /// </summary>
        readonly string directory;readonly Settings draft;readonly ServerSettings server;byte[] sent;
        readonly Label status=new Label{Dock=DockStyle.Bottom,Height=64,Padding=new Padding(12,6,12,6),ForeColor=SettingsUi.Ink,BackColor=Color.White};
        readonly DataGridView layouts=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};
        internal SettingsForm(string directory)
        {
            this.directory=directory;draft=Store.Load(directory);
            Text="아이콘 정렬 · "+Program.DisplayVersion;Font=new Font("맑은 고딕",9F);BackColor=SettingsUi.Body;ClientSize=new Size(920,640);MinimumSize=new Size(720,480);StartPosition=FormStartPosition.CenterScreen;
            var tabs=new TabControl{Dock=DockStyle.Fill};SettingsUi.Tabs(tabs);
            var icons=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};SettingsUi.Grid(icons);
            icons.Columns.Add(new DataGridViewCheckBoxColumn{HeaderText="사용",FillWeight=15});
            foreach(var header in new[]{"이름","종류","파일"})icons.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=header,ReadOnly=true});
            // The row Tag is the ManagedIcon itself, so a checkbox edit reaches draft.Icons
            // without a lookup.
            foreach(var icon in draft.Icons)icons.Rows[icons.Rows.Add(icon.Enabled,icon.Name,icon.Kind,icon.FileName)].Tag=icon;
            // A checkbox cell normally commits only when it loses focus; committing while it is
            // dirty makes CellValueChanged fire on the click itself.
            icons.CurrentCellDirtyStateChanged+=delegate{if(icons.IsCurrentCellDirty)icons.CommitEdit(DataGridViewDataErrorContexts.Commit);};
            // Only column 0 is editable, and RowIndex -1, the header, is excluded.
            icons.CellValueChanged+=delegate(object s,DataGridViewCellEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex==0)((ManagedIcon)icons.Rows[e.RowIndex].Tag).Enabled=(bool)icons.Rows[e.RowIndex].Cells[0].Value;};
            var iconPage=new TabPage("아이콘 선택");iconPage.Controls.Add(icons);tabs.TabPages.Add(iconPage);
            SettingsUi.Grid(layouts);foreach(var header in new[]{"화면","저장 시각","아이콘 수"})layouts.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=header});ShowLayouts();
            var wait=new CheckBox{Text="늦게 나타나는 아이콘 기다리기",Checked=draft.WaitForLateIcons,AutoSize=true,Margin=new Padding(4,12,4,4)};wait.CheckedChanged+=delegate{draft.WaitForLateIcons=wait.Checked;};
            // draft.WaitSeconds must lie within 0 to 300, or NumericUpDown throws when Value is
            // set; these controls only change the draft, which is written only by 저장 or by a
            // capture.
            var seconds=new NumericUpDown{Minimum=0,Maximum=300,Value=draft.WaitSeconds,Width=70,Margin=new Padding(4,10,4,4)};seconds.ValueChanged+=delegate{draft.WaitSeconds=(int)seconds.Value;};
            var options=new FlowLayoutPanel{Dock=DockStyle.Top,Height=48,Padding=new Padding(6,2,6,2)};options.Controls.AddRange(new Control[]{wait,seconds,new Label{Text="초",AutoSize=true,Margin=new Padding(0,14,16,4)},SettingsUi.Action("현재 자리 저장",Guard(CaptureCurrent))});
            var layoutPage=new TabPage("저장 위치");layoutPage.Controls.Add(layouts);layoutPage.Controls.Add(options);tabs.TabPages.Add(layoutPage);
            // The array is made of label and path pairs; each non-empty line of PreviousLocations
            // becomes its own 이전 위치 row.
            var paths=new[]{"설정 파일",Store.SourcePath(directory),"아이콘 보관",Store.Library(directory),"백업",Store.Backup(directory)}
                .Concat(Store.PreviousLocations(directory).Split(new[]{Environment.NewLine},StringSplitOptions.RemoveEmptyEntries).SelectMany(x=>new[]{"이전 위치",x}))
                .Concat(new[]{"로그",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"IconArrange.log")}).ToArray();
            var pathPage=new TabPage("경로"){AutoScroll=true};pathPage.Controls.Add(SettingsUi.Paths(paths));tabs.TabPages.Add(pathPage);
            var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8,4,8,4),BackColor=Color.White};
            // close is also the CancelButton, so Esc closes the window; the 저장 message names the
            // same file that Save chose to write.
            var close=SettingsUi.Action("닫기",Close);CancelButton=close;bottom.Controls.Add(close);bottom.Controls.Add(SettingsUi.Action("저장",Guard(delegate{Save();status.Text="저장했습니다: "+(Store.IsStandalone(directory)?Store.LocalConfigPath(directory):Store.ConfigPath(directory));}),true));
            if(ServerSettings.Available(directory))
            {
                server=new ServerSettings();Button query=null;
                // query is assigned before any reply can arrive, because show runs only from the
                // button handlers; it stays enabled only while a request is pending.
                Action<ServerSettings.SaveReply> show=delegate(ServerSettings.SaveReply reply){query.Enabled=server.PendingRequestId!=null;
                    status.Text=reply.Status+" · "+reply.Message+" · "+(ServerSettings.ConfirmsDraft(reply,sent,Store.Bytes(draft))?"화면의 설정이 서버에 저장되었습니다.":"화면의 설정이 서버에 저장되었는지 확인되지 않았습니다.")+Environment.NewLine+reply.Details;};
                // The bytes are taken before the await, so edits made during the save do not count
                // as sent. sent changes only after a reply, so a save that throws leaves the
                // previous value in place.
                bottom.Controls.Add(SettingsUi.Action("서버 저장",async delegate{try{var files=ServerSettings.Draft(draft,directory);var bytes=Store.Bytes(draft);status.Text="서버에 저장하는 중입니다...";var reply=await server.SaveAsync(directory,files);sent=bytes;show(reply);}catch(Exception error){status.Text="서버 저장 오류: "+error.Message;}}));
                // The button starts disabled because no request is pending yet.
                query=SettingsUi.Action("결과 조회",async delegate{try{show(await server.QueryAsync(directory));}catch(Exception error){status.Text="결과 조회 오류: "+error.Message;}});query.Enabled=false;bottom.Controls.Add(query);
                // The server session exists only in this branch and is disposed together with the
                // window.
                FormClosed+=delegate{server.Dispose();};
            }
            // Adding the Fill tabs first makes them dock last, so they get only the space left
            // after the bottom bar and the status label above it.
            Controls.Add(tabs);Controls.Add(status);Controls.Add(bottom);
        }
        /// <summary>
        /// Wraps an action so that any exception becomes a status message instead of escaping the
        /// click handler.
        /// </summary>
        Action Guard(Action action){return delegate{try{action();}catch(Exception error){status.Text="오류: "+error.Message;}};}
        /// <summary>
        /// This choice matches the path that the 저장 handler reports.
        /// </summary>
        void Save(){if(Store.IsStandalone(directory))Store.SaveLocal(directory,draft);else Store.Save(directory,draft);}
        void ShowLayouts(){layouts.Rows.Clear();foreach(var layout in draft.Layouts)layouts.Rows.Add(layout.DisplayKey,layout.SavedUtc,layout.Positions.Count);}
        void CaptureCurrent()
        {
            // A failed capture or save leaves the draft's profiles as they were.
            var before=draft.Layouts.ToList();
            // Capture, replace and Save run in that order, and the grid is refreshed only after
            // the save succeeds.
            try{Cursor=Cursors.WaitCursor;var profile=DesktopLayoutEngine.Capture(draft);DesktopLayoutEngine.ReplaceProfile(draft,profile);Save();ShowLayouts();status.Text="현재 자리를 저장했습니다: 아이콘 "+profile.Positions.Count+"개 · "+profile.DisplayKey;}
            catch{draft.Layouts=before;throw;}finally{Cursor=Cursors.Default;}
        }
        internal void VerifyLocalSaveForSmoke()
        {
            // Saves the draft, reloads it through Store and requires the same bytes, so a value
            // that does not survive a round trip throws.
            Save();if(!Store.Bytes(Store.Load(directory)).SequenceEqual(Store.Bytes(draft)))throw new InvalidDataException("저장한 설정을 다시 읽은 내용이 화면의 설정과 다릅니다.");
        }
        internal void CaptureTabsForSmoke(string output){SettingsUi.CaptureScaledTabs(this,output,"IconArrange");}
    }
}
