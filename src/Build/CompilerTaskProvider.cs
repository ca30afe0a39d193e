/*
 * Registers with the shell's task list as soon as it is constructed and keeps the compiler's
 * errors and warnings as MyTask entries in a list guarded by a lock. A subclass calls ClearTasks,
 * then AddTask for each entry, then RefreshTaskList, which makes the task list ask again through
 * EnumTaskItems. The shell then gets a fixed copy of the list that it can walk only forward.
 * Shutdown unregisters the provider with the cookie received at registration. MyTask answers with
 * the priority, category, line, column, text and document it was given, and declines every other
 * query or change.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace BranoMex.Oxygene.VisualStudio.Build
{
  /// <summary>
  /// Provides the compiler's errors and warnings to the shell's task list, with which it registers
  /// when it is created.
  /// </summary>
  public abstract class CompilerTaskProvider : IVsTaskProvider
  {
    /// <summary>
    /// Every read and write of this list happens under a lock on the list itself, so a build can
    /// fill it while the shell reads it.
    /// </summary>
    private readonly List<MyTask> fTasks = new List<MyTask>();
    /// <summary>
    /// Fetched once in the constructor through Package.GetGlobalService, so the shell's service
    /// provider must already be available when a subclass is created.
    /// </summary>
    private readonly IVsTaskList fTaskList;
    /// <summary>
    /// Set by RegisterTaskProvider; RefreshTasks and UnregisterTaskProvider both name this provider
    /// by it.
    /// </summary>
    private uint fCookie;

    protected CompilerTaskProvider()
    {
      fTaskList = (IVsTaskList)Package.GetGlobalService(typeof(SVsTaskList));
      fTaskList.RegisterTaskProvider(this, out fCookie);
    }

    /// <summary>
    /// The name is what ReRegistrationKey reports to the task list.
    /// </summary>
    protected abstract String GetProviderName();
    protected abstract Guid GetProviderGuid();

    /// <summary>Empties the provider's tasks, before a build's results are added.</summary>
    protected void ClearTasks()
    {
      lock (fTasks)
        fTasks.Clear();
    }

    protected void AddTask(MyTask task)
    {
      lock (fTasks)
        fTasks.Add(task);
    }

    /// <summary>
    /// Tasks added or cleared stay unseen by the shell until this asks the list to enumerate them
    /// again.
    /// </summary>
    protected void RefreshTaskList()
    {
      fTaskList.RefreshTasks(fCookie);
    }

    /// <summary>
    /// After this the cookie no longer names a registered provider, so RefreshTaskList should not
    /// be called again.
    /// </summary>
    protected void Shutdown()
    {
      fTaskList.UnregisterTaskProvider(fCookie);
    }

    /// <summary>
    /// The enumerator gets a copy of the list made under the lock, so later ClearTasks or AddTask
    /// calls leave an enumeration in progress unchanged.
    /// </summary>
    public int EnumTaskItems(out IVsEnumTaskItems ppenum)
    {
      lock (fTasks)
        ppenum = new TaskEnumerator(fTasks.ToArray());
      return VSConstants.S_OK;
    }

    public int ReRegistrationKey(out string pbstrKey)
    {
      pbstrKey = GetProviderName();
      return VSConstants.S_OK;
    }

    /// <summary>
    /// The image list and subcategories are not offered; OnTaskListFinalRelease has nothing to
    /// free.
    /// </summary>
    public int ImageList(out IntPtr phImageList) { phImageList = IntPtr.Zero; return VSConstants.E_NOTIMPL; }
    public int SubcategoryList(uint cbstr, string[] rgbstr, out uint pcActual) { pcActual = 0; return VSConstants.E_NOTIMPL; }
    public int OnTaskListFinalRelease(IVsTaskList pTaskList) { return VSConstants.S_OK; }

    private class TaskEnumerator : IVsEnumTaskItems
    {
      private readonly MyTask[] fItems;
      /// <summary>
      /// Index of the next item to hand out; it starts at 0 and only grows.
      /// </summary>
      private int fNext;

      public TaskEnumerator(MyTask[] items)
      {
        fItems = items;
      }

      /// <summary>
      /// Copies up to celt items into rgelt, which needs room for celt entries, and reports the
      /// count when pceltFetched has an element. With 3 items and celt 2, the first call returns 2
      /// and S_OK, the second returns 1 and S_FALSE, and any later call returns 0 and S_FALSE.
      /// </summary>
      public int Next(uint celt, IVsTaskItem[] rgelt, uint[] pceltFetched)
      {
        uint lFetched = 0;
        for (; lFetched < celt && fNext < fItems.Length; lFetched++)
          rgelt[lFetched] = fItems[fNext++];
        if (pceltFetched != null && pceltFetched.Length > 0)
          pceltFetched[0] = lFetched;
        return lFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
      }

      /// <summary>
      /// With no Reset, Skip or Clone, each enumerator can be walked only once; the shell gets a
      /// fresh one from EnumTaskItems.
      /// </summary>
      public int Reset() { return VSConstants.E_NOTIMPL; }
      public int Skip(uint celt) { return VSConstants.E_NOTIMPL; }
      public int Clone(out IVsEnumTaskItems ppenum) { ppenum = null; return VSConstants.E_NOTIMPL; }
    }
  }

  /// <summary>A task-list entry for one compiler error or warning.</summary>
  public class MyTask : IVsTaskItem
  {
    private readonly VSTASKPRIORITY fPriority;
    private readonly VSTASKCATEGORY fCategory;
    private readonly int fLine;
    private readonly int fColumn;
    private readonly string fText;
    private readonly string fDocument;
    /// <summary>
    /// Not set by the constructor; whoever creates the task assigns it.
    /// </summary>
    public IVsHierarchy hierarchy;

    /// <summary>
    /// Only priority, line, column, text, document and category are stored, which are the values
    /// the get methods below return.
    /// </summary>
    public MyTask(CompilerTaskProvider provider, MARKERTYPE markerType, bool canDelete, VSTASKPRIORITY priority,
      int line, int column, int endLine, int endColumn, string text, bool readOnly, string document, string helpKeyword,
      VSTASKCATEGORY category, int imageIndex, string subcategory, string projectFileName, bool isChecked)
    {
      fPriority = priority;
      fLine = line;
      fColumn = column;
      fText = text;
      fDocument = document;
      fCategory = category;
    }

    /// <summary>
    /// Each getter writes into element 0 of the caller's array, so the array needs at least one
    /// element.
    /// </summary>
    public int get_Priority(VSTASKPRIORITY[] ptpPriority) { ptpPriority[0] = fPriority; return VSConstants.S_OK; }
    public int Category(VSTASKCATEGORY[] pCat) { pCat[0] = fCategory; return VSConstants.S_OK; }
    public int Line(out int piLine) { piLine = fLine; return VSConstants.S_OK; }
    public int Column(out int piCol) { piCol = fColumn; return VSConstants.S_OK; }
    public int get_Text(out string pbstrName) { pbstrName = fText; return VSConstants.S_OK; }
    public int Document(out string pbstrMkDocument) { pbstrMkDocument = fDocument; return VSConstants.S_OK; }

    /// <summary>
    /// The entry cannot be changed, checked, deleted or navigated through these members.
    /// </summary>
    public int put_Priority(VSTASKPRIORITY tpPriority) { return VSConstants.E_NOTIMPL; }
    public int SubcategoryIndex(out int pIndex) { pIndex = 0; return VSConstants.E_NOTIMPL; }
    public int ImageListIndex(out int pIndex) { pIndex = 0; return VSConstants.E_NOTIMPL; }
    public int get_Checked(out int pfChecked) { pfChecked = 0; return VSConstants.E_NOTIMPL; }
    public int put_Checked(int fChecked) { return VSConstants.E_NOTIMPL; }
    public int put_Text(string bstrName) { return VSConstants.E_NOTIMPL; }
    public int CanDelete(out int pfCanDelete) { pfCanDelete = 0; return VSConstants.E_NOTIMPL; }
    public int IsReadOnly(VSTASKFIELD field, out int pfReadOnly) { pfReadOnly = 0; return VSConstants.E_NOTIMPL; }
    public int HasHelp(out int pfHasHelp) { pfHasHelp = 0; return VSConstants.E_NOTIMPL; }
    public int NavigateTo() { return VSConstants.E_NOTIMPL; }
    public int NavigateToHelp() { return VSConstants.E_NOTIMPL; }
    public int OnFilterTask(int fVisible) { return VSConstants.E_NOTIMPL; }
    public int OnDeleteTask() { return VSConstants.E_NOTIMPL; }
  }
}
