/*
 * Parses answers from the terminal with PosResponseModel. A full answer is assembled field by
 * field in its byte order, and every field is checked; a short answer carries only the iterator
 * and the code. GetStatus maps each code to its status: 0 to NotSuccess, 1 to Success, 2 to
 * InProgress and 3 to Unknown.
 */
using System;
using System.Linq;
using System.Text;
using ValtaRo.Helpers;
using ValtaRo.Models;
using Xunit;

namespace ValtaRo.Tests
{
    public class PosResponseModelTests
    {
        [Fact]
        public void FullAnswer_IsReadFieldByField()
        {
            var un = new byte[] { 10, 11, 12, 13, 14, 15, 16, 17 };
            // The layout is four iterator bytes, one code byte, an eight-byte UN, twelve ASCII
            // characters of bank response, a cancel flag byte, a type byte, a four-byte sum and a
            // two-byte currency (BitConverter, in the machine's byte order), nineteen ASCII
            // characters of PAN and twelve of user data.
            var answer = new byte[] { 1, 2, 3, 4, 1 }
                .Concat(un)
                .Concat(Encoding.ASCII.GetBytes("123456      "))
                .Concat(new byte[] { 1, 0x04 })
                .Concat(BitConverter.GetBytes(2550))
                .Concat(BitConverter.GetBytes((short)933))
                .Concat(Encoding.ASCII.GetBytes("411111******1111   "))
                .Concat(Encoding.ASCII.GetBytes("987654321012"))
                .ToArray();

            var model = new PosResponseModel(answer);

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, model.Iterator);
            Assert.Equal(CodePosResponseEn.Success, model.Code);
            Assert.Equal(TransctionStatusEn.Success, model.GetStatus());
            Assert.Equal(un, model.Un);
            // The text fields keep their trailing spaces as received.
            Assert.Equal("123456      ", model.BankResponse);
            Assert.Equal(FlagCancelEn.Canceled, model.FlagCancel);
            Assert.Equal(0x04, model.Type);
            Assert.Equal(2550, model.Sum);
            Assert.Equal(933, model.Currency);
            Assert.Equal("411111******1111   ", model.Pan);
            Assert.Equal("987654321012", model.UserData);
        }

        [Fact]
        public void ShortAnswer_HasOnlyIteratorAndCode_AndEachCodeItsStatus()
        {
            // The answer stops after the code byte, so every later field is left null.
            var model = new PosResponseModel(new byte[] { 1, 2, 3, 4, 2 });

            Assert.Equal(CodePosResponseEn.InProgress, model.Code);
            Assert.Equal(TransctionStatusEn.InProgress, model.GetStatus());
            Assert.Null(model.Un);
            Assert.Null(model.BankResponse);
            Assert.Null(model.Pan);
            Assert.Equal(TransctionStatusEn.NotSuccess, new PosResponseModel(new byte[] { 1, 2, 3, 4, 0 }).GetStatus());
            Assert.Equal(TransctionStatusEn.Unknown, new PosResponseModel(new byte[] { 1, 2, 3, 4, 3 }).GetStatus());
        }
    }
}
