document.querySelector(".sample input").focus();
