/*
 * Supplies C#/WinRT with hand-written interop data for a fixed set of .NET types, so that objects
 * of these types can be handed to native WinUI code as COM objects. A module initializer registers
 * two callbacks with ComWrappersSupport when the module loads, before its other code runs. When
 * the runtime wraps one of these types, it calls LookupVtableEntries for the interface IDs and
 * vtable pointers to expose, and LookupRuntimeClassName for the WinRT type name to report. Both
 * callbacks match a type by its exact reflection name string and return null for any type they do
 * not list, so the two lists have to be kept in step type by type.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.ComWrappers;
using ABI.System.Collections.Specialized;
using Windows.Foundation.Collections;
using Microsoft.UI.Xaml.Interop;
using System.Runtime.InteropServices.ComTypes;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using System.Collections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using BrivaVo.Common;

namespace WinRT.CyvaTorGenericHelpers
{
     /// <summary>
     /// Holds no state of its own. Everything lives in the two static lookup methods and in the
     /// initializer that registers them.
     /// </summary>
     static internal class GlobalVtableLookup
     {
         /// <summary>
         /// Registers lookups for undeclared vtables at module load.
         /// </summary>
         [ModuleInitializer]
         internal static void InitializeGlobalVtableLookup()
         {
             // This runs once at module load, so the callbacks are in place before this assembly's
             // code can pass any of the listed types to native code.
             ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
             // The name callback is registered alongside the entries callback. It names the object
             // whose interfaces the first callback supplied, so for any given type the two must
             // agree.
             ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
         }

        /// <summary>
        /// Returns the COM interface entries to expose for a type, or null if the type is not
        /// listed. Each branch pairs an IID with the matching AbiToProjectionVftablePtr from a
        /// C#/WinRT ABI helper class. For generic interfaces, one Initialized read per helper comes
        /// first.
        /// </summary>
        static ComInterfaceEntry[] LookupVtableEntries(Type type)
         {
             // Type.ToString gives the full reflection name: generic arguments appear in square
             // brackets after a backtick and the arity, and a '+' comes before a nested type. For
             // example, List<string> becomes "System.Collections.Generic.List`1[System.String]".
             // Matching is exact and case-sensitive. If a listed namespace, class or nested class
             // is renamed, its branch stops matching and the method falls through to null.
             var typeName = type.ToString();
                // An enumerator adapter whose elements are non-generic IEnumerable values. It
                // exposes the generic enumerator interface plus IDisposable, because
                // IEnumerator<T> derives from IDisposable.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]") {
                    // The value read here is discarded. The read exists only to run that helper
                    // class's static initialization before the vtable pointers below are taken.
                    // Later branches repeat this pattern for each generic instantiation they list.
                    _ = IEnumerator_System_Collections_IEnumerable.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // Five dictionary-like types are grouped here, covering both value types used in
                // this file, PrinterModel and Version. Each is exposed only as an iterable of
                // object, in generic and non-generic form. No map interface is listed, so native
                // code can enumerate these through the entries but gets no keyed lookup.
                if (typeName == "System.Collections.Generic.Dictionary`2[System.String,System.Version]" || typeName == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,BrivaVo.Common.PrinterModel]" || typeName == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,BrivaVo.Common.PrinterModel]" || typeName == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,System.Version]" || typeName == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,System.Version]") {
                    _ = IEnumerable_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
                }
                // Read-only lists of view model items, here DriverName and CandidatePrinter, are
                // exposed as IReadOnlyList<object> and IEnumerable<object>, followed by the
                // non-generic IList and IEnumerable. Only the two generic interfaces need an
                // Initialized read.
                if (typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmRegisterPrinterView+DriverName]" || typeName == "System.Collections.Generic.List`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmAutoSearchDevicePopup+CandidatePrinter]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmAutoSearchDevicePopup+CandidatePrinter]") {
                    _ = IReadOnlyList_object.Initialized;
                    _ = IEnumerable_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
                }
                // An enumerator adapter for object elements. It is the simplest generic case: one
                // initializer read, and the same enumerator-plus-IDisposable pair as the branch
                // above.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]") {
                    _ = IEnumerator_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // Same shape as the object adapter, with
                // System.ComponentModel.INotifyPropertyChanged as the element type.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.ComponentModel.INotifyPropertyChanged]") {
                    _ = IEnumerator_System_ComponentModel_INotifyPropertyChanged.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // MemoryStream gets only IDisposable, so native code sees a closable object. No
                // read or write interface is exposed through this entry. No initializer read is
                // needed, because IDisposable is not generic.
                if (typeName == "System.IO.MemoryStream") {
                    return [new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // The dependency-injection ServiceProvider exposes IServiceProvider and
                // IDisposable. The name lookup reports it as the WinUI XAML service provider.
                if (typeName == "Microsoft.Extensions.DependencyInjection.ServiceProvider") {
                    return [new ComInterfaceEntry { IID = ABI.System.IServiceProviderMethods.IID, Vtable = ABI.System.IServiceProviderMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // An enumerator whose elements are IEnumerable<char>. Because IEnumerator<out T>
                // is covariant and IEnumerable<char> derives from IEnumerable, the same adapter
                // can also act as an enumerator of non-generic IEnumerable, so both enumerator IDs
                // are listed. IEnumerable_char is read first because the element interface is
                // itself generic.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]") {
                    _ = IEnumerable_char.Initialized;
                    _ = IEnumerator_System_Collections_Generic_IEnumerable_char_.Initialized;
                     _ = IEnumerator_System_Collections_IEnumerable.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Char>>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Char>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // A read-only collection of ObservableKeyValuePair items is offered under two
                // element types, INotifyPropertyChanged and object. Each element type appears as
                // both IReadOnlyList and IEnumerable, followed by the non-generic IList and
                // IEnumerable. The four Initialized reads match the four generic instantiations in
                // the array, one to one.
                if (typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrivaVo.ConnectHub3.Core.Utility.ObservableKeyValuePair`2[System.String,BrivaVo.Common.PrinterModel]]") {
                    _ = IReadOnlyList_System_ComponentModel_INotifyPropertyChanged.Initialized;
                    _ = IReadOnlyList_object.Initialized;
                    _ = IEnumerable_System_ComponentModel_INotifyPropertyChanged.Initialized;
                    _ = IEnumerable_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
                }
                // List<string> and ReadOnlyCollection<string> share the widest entry set: 13
                // entries. IList<string> comes first. Then the list is offered with string,
                // IEnumerable<char>, IEnumerable<object>, non-generic IEnumerable and object as
                // the element type, first as IReadOnlyList and then as IEnumerable. The
                // non-generic pair comes last. To add an element view, add its entries here
                // together with the Initialized reads for the generic helpers it uses.
                if (typeName == "System.Collections.Generic.List`1[System.String]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]") {
                    _ = IList_string.Initialized;
                    _ = IReadOnlyList_string.Initialized;
                    _ = IEnumerable_char.Initialized;
                    _ = IReadOnlyList_System_Collections_Generic_IEnumerable_char_.Initialized;
                    _ = IEnumerable_object.Initialized;
                    _ = IReadOnlyList_System_Collections_Generic_IEnumerable_object_.Initialized;
                    _ = IReadOnlyList_System_Collections_IEnumerable.Initialized;
                    _ = IReadOnlyList_object.Initialized;
                    _ = IEnumerable_string.Initialized;
                    _ = IEnumerable_System_Collections_Generic_IEnumerable_char_.Initialized;
                    _ = IEnumerable_System_Collections_Generic_IEnumerable_object_.Initialized;
                    _ = IEnumerable_System_Collections_IEnumerable.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IListMethods<System.String>.IID, Vtable = ABI.System.Collections.Generic.IListMethods<System.String>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.String>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.String>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Collections.Generic.IEnumerable<System.Char>>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Collections.Generic.IEnumerable<System.Char>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Collections.Generic.IEnumerable<System.Object>>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Collections.Generic.IEnumerable<System.Object>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Collections.IEnumerable>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.String>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.String>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Collections.Generic.IEnumerable<System.Char>>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Collections.Generic.IEnumerable<System.Char>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Collections.Generic.IEnumerable<System.Object>>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Collections.Generic.IEnumerable<System.Object>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Collections.IEnumerable>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
                }
                // Command types that implement only ICommand get a single entry. Command<T>
                // instantiations are listed one by one because the string must name the exact type
                // argument. For example, a Command<int> would not match here and would fall
                // through to null.
                if (typeName == "Microsoft.Maui.Controls.Command`1[System.String]" || typeName == "CommunityToolkit.Mvvm.Input.RelayCommand" || typeName == "Microsoft.Maui.Controls.Command`1[BrivaVo.ConnectHub3.Maui.ViewModels.MainPage.PrinterListItem+ModuleListItem]") {
                    return [new ComInterfaceEntry { IID = ABI.System.Windows.Input.ICommandMethods.IID, Vtable = ABI.System.Windows.Input.ICommandMethods.AbiToProjectionVftablePtr }];
                }
                // AsyncRelayCommand has its own branch because it also exposes
                // INotifyPropertyChanged alongside ICommand. In the name lookup, it is still
                // reported as ICommand together with the plain commands.
                if ( typeName == "CommunityToolkit.Mvvm.Input.AsyncRelayCommand") {
                    return [new ComInterfaceEntry { IID = ABI.System.Windows.Input.ICommandMethods.IID, Vtable = ABI.System.Windows.Input.ICommandMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID, Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr }];
                }
                // The observable collection of DriverName has the same four list entries as the
                // read-only DriverName collection, plus INotifyCollectionChanged and
                // INotifyPropertyChanged. These let native code subscribe to item and property
                // changes. The name lookup groups it with the read-only lists as
                // IVectorView<Object>.
                if (typeName == "System.Collections.ObjectModel.ObservableCollection`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmRegisterPrinterView+DriverName]") {
                    _ = IReadOnlyList_object.Initialized;
                    _ = IEnumerable_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Specialized.INotifyCollectionChangedMethods.IID, Vtable = ABI.System.Collections.Specialized.INotifyCollectionChangedMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID, Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr }];
                }
                // An enumerator adapter over strings, the counterpart of the List<string> branch.
                // It lists IEnumerator for string, IEnumerable<char>, IEnumerable<object>,
                // IEnumerable and object, then IDisposable. There is one Initialized read for each
                // generic helper involved, including IEnumerable_char and IEnumerable_object for
                // the element interfaces themselves.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]") {
                    _ = IEnumerator_string.Initialized;
                    _ = IEnumerable_char.Initialized;
                    _ = IEnumerator_System_Collections_Generic_IEnumerable_char_.Initialized;
                    _ = IEnumerable_object.Initialized;
                    _ = IEnumerator_System_Collections_Generic_IEnumerable_object_.Initialized;
                    _ = IEnumerator_System_Collections_IEnumerable.Initialized;
                    _ = IEnumerator_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.String>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.String>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Char>>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Char>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Object>>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Object>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // These two type names carry no generic arguments. They get only the non-generic
                // IList and IEnumerable, so no helper needs initializing, and the name lookup
                // reports them as IBindableVector.
                if (typeName == "System.Collections.Specialized.SingleItemReadOnlyList" || typeName == "System.Collections.Specialized.ReadOnlyList") {
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
                }
                // An enumerator over IEnumerable<object> elements. Like the IEnumerable<char>
                // adapter, it also lists the non-generic IEnumerable enumerator, and it reads
                // IEnumerable_object first because the element interface is generic.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]") {
                    _ = IEnumerable_object.Initialized;
                    _ = IEnumerator_System_Collections_Generic_IEnumerable_object_.Initialized;
                    _ = IEnumerator_System_Collections_IEnumerable.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Object>>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.Generic.IEnumerable<System.Object>>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.IID, Vtable = ABI.System.Collections.Generic.IEnumeratorMethods<System.Collections.IEnumerable>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.IDisposableMethods.IID, Vtable = ABI.System.IDisposableMethods.AbiToProjectionVftablePtr }];
                }
                // ObservableDictionary is exposed as a list of INotifyPropertyChanged items and of
                // objects, not as a map. It has the same six list and enumerable entries as the
                // ObservableKeyValuePair collection, plus INotifyCollectionChanged and
                // INotifyPropertyChanged, for eight in all. Its non-generic IEnumerable entry
                // comes after the two notification entries.
                if (typeName == "BrivaVo.ConnectHub3.Core.Utility.ObservableDictionary`2[System.String,BrivaVo.Common.PrinterModel]") {
                    _ = IReadOnlyList_System_ComponentModel_INotifyPropertyChanged.Initialized;
                    _ = IReadOnlyList_object.Initialized;
                    _ = IEnumerable_System_ComponentModel_INotifyPropertyChanged.Initialized;
                    _ = IEnumerable_object.Initialized;
                    return [new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IReadOnlyListMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.ComponentModel.INotifyPropertyChanged>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.IID, Vtable = ABI.System.Collections.Generic.IEnumerableMethods<System.Object>.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IListMethods.IID, Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.Specialized.INotifyCollectionChangedMethods.IID, Vtable = ABI.System.Collections.Specialized.INotifyCollectionChangedMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID, Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr },
                    new ComInterfaceEntry { IID = ABI.System.Collections.IEnumerableMethods.IID, Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr }];
                }
                // Any type not named above gets null, meaning this lookup supplies no entries for
                // it. A type added to one method without a matching branch in the other gets only
                // half of its interop data from this file.
                return null;
         }

         /// <summary>
         /// Returns the WinRT type name that native code sees for each listed type, or null. In
         /// every branch, the name is the WinRT form of the first interface in the matching entry
         /// array. IEnumerator&lt;T&gt; becomes IIterator`1, IEnumerable&lt;T&gt; becomes
         /// IIterable`1, IReadOnlyList&lt;T&gt; becomes IVectorView`1, IList&lt;T&gt; becomes
         /// IVector`1, and IDisposable becomes IClosable. Non-generic IEnumerable and IList become
         /// IBindableIterable and IBindableVector.
         /// </summary>
         static string LookupRuntimeClassName(Type type)
         {
             // Uses the same exact ToString matching as LookupVtableEntries, so each type must be
             // spelled identically in both methods.
             var typeName = type.ToString();
                // Here the element type IEnumerable appears as IBindableIterable, the WinUI
                // interop name for a non-generic iterable.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.IEnumerable]") {
                    return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Interop.IBindableIterable>";
                }
                if (typeName == "System.Collections.Generic.Dictionary`2[System.String,System.Version]" || typeName == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,BrivaVo.Common.PrinterModel]" || typeName == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,BrivaVo.Common.PrinterModel]" || typeName == "ABI.System.Collections.Generic.ConstantSplittableMap`2[System.String,System.Version]" || typeName == "System.Collections.ObjectModel.ReadOnlyDictionary`2[System.String,System.Version]") {
                    // These dictionaries are named as an iterable of Object, matching the
                    // IEnumerable<object> entry listed first for them.
                    return "Windows.Foundation.Collections.IIterable`1<Object>";
                }
                // The observable DriverName collection joins the read-only lists here. Its extra
                // notification interfaces do not change the reported name, which follows the first
                // entry, IReadOnlyList<object>.
                if (typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmRegisterPrinterView+DriverName]" || typeName == "System.Collections.ObjectModel.ObservableCollection`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmRegisterPrinterView+DriverName]" || typeName == "System.Collections.Generic.List`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmAutoSearchDevicePopup+CandidatePrinter]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrivaVo.ConnectHub3.Maui.ViewModels.VmAutoSearchDevicePopup+CandidatePrinter]") {
                    return "Windows.Foundation.Collections.IVectorView`1<Object>";
                }
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Object]") {
                    return "Windows.Foundation.Collections.IIterator`1<Object>";
                }
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.ComponentModel.INotifyPropertyChanged]") {
                    // INotifyPropertyChanged appears in the name under its Microsoft.UI.Xaml.Data
                    // form, not the System.ComponentModel one.
                    return "Windows.Foundation.Collections.IIterator`1<Microsoft.UI.Xaml.Data.INotifyPropertyChanged>";
                }
                if (typeName == "System.IO.MemoryStream") {
                    // IClosable is the WinRT name for IDisposable, the only interface this entry
                    // exposes.
                    return "Windows.Foundation.IClosable";
                }
                if (typeName == "Microsoft.Extensions.DependencyInjection.ServiceProvider") {
                    // Named after IServiceProvider, the first of its two entries; IDisposable does
                    // not affect the name.
                    return "Microsoft.UI.Xaml.IXamlServiceProvider";
                }
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Char]]") {
                    // Nested generics keep the backtick arity at each level. For example,
                    // IEnumerable<char> inside IIterator becomes IIterable`1<Char>.
                    return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Char>>";
                }
                if (typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[BrivaVo.ConnectHub3.Core.Utility.ObservableKeyValuePair`2[System.String,BrivaVo.Common.PrinterModel]]" || typeName == "BrivaVo.ConnectHub3.Core.Utility.ObservableDictionary`2[System.String,BrivaVo.Common.PrinterModel]") {
                    // The ObservableKeyValuePair collection and ObservableDictionary report the
                    // same vector view name, even though only the dictionary also exposes change
                    // notifications.
                    return "Windows.Foundation.Collections.IVectorView`1<Microsoft.UI.Xaml.Data.INotifyPropertyChanged>";
                }
                if (typeName == "System.Collections.Generic.List`1[System.String]" || typeName == "System.Collections.ObjectModel.ReadOnlyCollection`1[System.String]") {
                    // ReadOnlyCollection<string> is also reported as the writable IVector<String>,
                    // because its entry array starts with IList<string>, just like the one for
                    // List<string>.
                    return "Windows.Foundation.Collections.IVector`1<String>";
                }
                // AsyncRelayCommand has its own branch in LookupVtableEntries but shares the
                // ICommand name here.
                if (typeName == "Microsoft.Maui.Controls.Command`1[System.String]" || typeName == "CommunityToolkit.Mvvm.Input.RelayCommand" || typeName == "CommunityToolkit.Mvvm.Input.AsyncRelayCommand" || typeName == "Microsoft.Maui.Controls.Command`1[BrivaVo.ConnectHub3.Maui.ViewModels.MainPage.PrinterListItem+ModuleListItem]") {
                    return "Microsoft.UI.Xaml.Input.ICommand";
                }
                // Named after IEnumerator<string>, the first of its six entries.
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.String]") {
                    return "Windows.Foundation.Collections.IIterator`1<String>";
                }
                if (typeName == "System.Collections.Specialized.SingleItemReadOnlyList" || typeName == "System.Collections.Specialized.ReadOnlyList") {
                    // Both non-generic list types are named after IList, their first entry.
                    return "Microsoft.UI.Xaml.Interop.IBindableVector";
                }
                if (typeName == "ABI.System.Collections.Generic.ToAbiEnumeratorAdapter`1[System.Collections.Generic.IEnumerable`1[System.Object]]") {
                    // Named after IEnumerator<IEnumerable<object>>, the first entry of that
                    // adapter.
                    return "Windows.Foundation.Collections.IIterator`1<Windows.Foundation.Collections.IIterable`1<Object>>";
                }
                // Unlisted types get null, the same set that LookupVtableEntries declines.
                return null;
        }
     }
}
