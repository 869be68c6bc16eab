/*
 * Tests the value types and binary marshallers of the usage-log interface. A theory checks three
 * types that carry a single Description through reflection: copying, the == and != operators,
 * Equals, hash codes, nulls and ToString. One fact sends each list marshaller and each description
 * marshaller through RoundTrip, which checks that SizeOf matches the bytes Encode wrote before
 * decoding them back. Another fact gives each list decoder a count of -1 and expects
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixvera.IFace.Licenses;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Systemconfig;
using Ixvera.IFace.Ulogi;
using Xunit;

public class ValueTests
{
    [Theory]
    [InlineData(typeof(InstallationInformation))]
    [InlineData(typeof(WorkflowInformation))]
    [InlineData(typeof(UiAction))]
    public void DescriptionTypesCopyCompareAndPrintByDescription(Type type)
    {
        // The type is known only at run time, so Make creates it with the parameterless
        // constructor and sets Description by reflection.
        object Make(string description)
        {
            var made = Activator.CreateInstance(type);
            type.GetProperty("Description").SetValue(made, description);
            return made;
        }
        // Operators compile to the static methods op_Equality and op_Inequality, so they are
        // looked up by name and invoked with a null target; this also lets null operands be
        // passed.
        bool Same(object lhs, object rhs) => (bool)type.GetMethod("op_Equality").Invoke(null, new[] { lhs, rhs });
        bool Differ(object lhs, object rhs) => (bool)type.GetMethod("op_Inequality").Invoke(null, new[] { lhs, rhs });

        var value = Make("exported");
        // Activator picks the constructor that takes one argument of the same type, so this builds
        // a copy from value.
        var copy = Activator.CreateInstance(type, value);
        Assert.True(Same(value, copy));
        Assert.False(Differ(value, copy));
        Assert.True(value.Equals(copy));
        Assert.Equal(value.GetHashCode(), copy.GetHashCode());
        Assert.True(Differ(value, Make("imported")));
        Assert.False(value.Equals(Make("imported")));
        // Comparing against null on either side must report a difference, while two nulls compare
        // as the same.
        Assert.True(Differ(value, null));
        Assert.True(Differ(null, value));
        Assert.True(Same(null, null));
        Assert.False(value.Equals(null));
        // Two values with no description compare equal to each other but not to a value whose
        // description is set.
        Assert.True(Same(Make(null), Make(null)));
        Assert.True(Differ(Make(null), value));
        // For UiAction this expects "UiAction; description=exported", and "UiAction;
        // description='none'" when Description is null.
        Assert.Equal(type.Name + "; description=exported", value.ToString());
        Assert.Equal(type.Name + "; description='none'", Make(null).ToString());
    }

    // Encodes the value, checks that SizeOf counted exactly what was written, and decodes it again.
    static T RoundTrip<T>(T value, Func<T, int> sizeOf, Action<BinaryWriter, T> encode, Func<BinaryReader, T> decode)
    {
        var stream = new MemoryStream();
        encode(new BinaryWriter(stream), value);
        // stream.Length counts every byte Encode wrote, so it must equal the size SizeOf computed
        // for the same value.
        Assert.Equal(sizeOf(value), stream.Length);
        // Rewind so the decoder reads from the first written byte.
        stream.Position = 0;
        return decode(new BinaryReader(stream));
    }

    [Fact]
    public void MarshallersDecodeWhatTheyEncodeInTheSizeTheyCount()
    {
        var logs = new List<LogMessage> { new LogMessage("started"), new LogMessage("stopped") };
        // Every Encode and Decode call here and below passes the same two trailing null arguments.
        Assert.Equal(logs, RoundTrip(logs, LogListMarshaller.SizeOf, (w, v) => LogListMarshaller.Encode(w, v, null, null), r => LogListMarshaller.Decode(r, null, null)));
        var licenses = new List<LicenseName> { new LicenseName("base"), new LicenseName("export") };
        Assert.Equal(licenses, RoundTrip(licenses, LicenseListMarshaller.SizeOf, (w, v) => LicenseListMarshaller.Encode(w, v, null, null), r => LicenseListMarshaller.Decode(r, null, null)));
        // A null entry and an empty string sit side by side, so the round trip must keep them
        // distinct.
        var settings = new List<string> { "units=µm", null, "" };
        Assert.Equal(settings, RoundTrip(settings, SettingsListMarshaller.SizeOf, (w, v) => SettingsListMarshaller.Encode(w, v, null, null), r => SettingsListMarshaller.Decode(r, null, null)));
        var accessoiries = new List<ModuleType> { new ModuleType("scanner"), new ModuleType("printer") };
        Assert.Equal(accessoiries, RoundTrip(accessoiries, AccessoiryListMarshaller.SizeOf, (w, v) => AccessoiryListMarshaller.Encode(w, v, null, null), r => AccessoiryListMarshaller.Decode(r, null, null)));
        var products = new List<string> { "version 4.2", "build 7" };
        Assert.Equal(products, RoundTrip(products, ProductInformationListMarshaller.SizeOf, (w, v) => ProductInformationListMarshaller.Encode(w, v, null, null), r => ProductInformationListMarshaller.Decode(r, null, null)));

        // A null Description must also survive encoding and decoding.
        var installation = new InstallationInformation { Description = null };
        Assert.Equal(installation, RoundTrip(installation, InstallationInformationMarshaller.SizeOf, (w, v) => InstallationInformationMarshaller.Encode(w, v, null, null), r => InstallationInformationMarshaller.Decode(r, null, null)));
        var workflow = new WorkflowInformation { Description = null };
        Assert.Equal(workflow, RoundTrip(workflow, WorkflowInformationMarshaller.SizeOf, (w, v) => WorkflowInformationMarshaller.Encode(w, v, null, null), r => WorkflowInformationMarshaller.Decode(r, null, null)));
        var uiAction = new UiAction { Description = null };
        Assert.Equal(uiAction, RoundTrip(uiAction, UiActionMarshaller.SizeOf, (w, v) => UiActionMarshaller.Encode(w, v, null, null), r => UiActionMarshaller.Decode(r, null, null)));
    }

    [Fact]
    public void ListMarshallersRefuseANegativeCount()
    {
        var decoders = new Func<BinaryReader, object>[]
        {
            r => LogListMarshaller.Decode(r, null, null),
            r => LicenseListMarshaller.Decode(r, null, null),
            r => SettingsListMarshaller.Decode(r, null, null),
            r => AccessoiryListMarshaller.Decode(r, null, null),
            r => ProductInformationListMarshaller.Decode(r, null, null),
        };
        foreach (var decode in decoders)
        {
            // The stream holds only the four bytes of Int32 -1, so the decoder reads -1 as its
            // count; it must throw InvalidDataException instead of going on to read elements.
            Assert.Throws<InvalidDataException>(() => decode(new BinaryReader(new MemoryStream(BitConverter.GetBytes(-1)))));
        }
    }
}
